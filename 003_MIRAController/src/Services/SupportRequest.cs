using Newtonsoft.Json;
using System.Configuration;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace MIRAController.Services
{
    /// <summary>
    /// Sends a support request to the support service, whose address is the app setting
    /// SupportRequestUrl (read on each send). The request is posted as a JSON object with Subject,
    /// Name, Email and Description; the service answers 201 Created when it takes the request and
    /// 400 Bad Request when a field is missing or the e-mail address is not valid.
    /// </summary>
    public class SupportRequest
    {
        private const string ServiceUrlSetting = "SupportRequestUrl";

        /// <summary>
        /// Returns the service's response whatever its status, or null when no response came
        /// (the service could not be reached).
        /// </summary>
        public async Task<WebResponse> SendRequest(string subject, string name, string email, string description)
        {
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
            {
                Subject = subject,
                Name = name,
                Email = email,
                Description = description
            }));

            try
            {
                var request = WebRequest.Create(ConfigurationManager.AppSettings[ServiceUrlSetting]);
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                request.ContentLength = body.Length;
                using (var requestStream = await request.GetRequestStreamAsync())
                {
                    await requestStream.WriteAsync(body, 0, body.Length);
                }
                return await request.GetResponseAsync();
            }
            catch (WebException e)
            {
                // A status other than 2xx arrives as a WebException that still carries the
                // response; without one the service was not reached.
                return e.Response;
            }
        }
    }
}
