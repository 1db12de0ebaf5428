using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using System;
using System.Collections.Generic;
using System.Configuration;

namespace MIRAController.Services
{
    /// <summary>
    /// Sends usage telemetry through Application Insights. The connection string (instrumentation
    /// key and ingestion endpoint) is read from the app setting ApplicationInsightsConnectionString
    /// when the service is created. Items are buffered and sent in the background; Flush sends
    /// what is buffered.
    /// </summary>
    public class TelemetryService : ITelemetryService
    {
        private const string ConnectionStringSetting = "ApplicationInsightsConnectionString";

        private readonly TelemetryClient _telemetryClient;

        public TelemetryService()
        {
            var configuration = new TelemetryConfiguration
            {
                ConnectionString = ConfigurationManager.AppSettings[ConnectionStringSetting]
            };
            _telemetryClient = new TelemetryClient(configuration);
        }

        public void Flush()
        {
            _telemetryClient.Flush();
        }

        public void TrackEvent(string eventName, IDictionary<string, string> props = null)
        {
            _telemetryClient.TrackEvent(eventName, props);
        }

        /// <summary>
        /// Returns the id given to this exception report; it is sent with the report as the
        /// property ExceptionId, so it can be quoted to find the report again.
        /// </summary>
        public string TrackException(Exception exception, IDictionary<string, string> props = null)
        {
            var exceptionId = Guid.NewGuid().ToString();
            var telemetry = new ExceptionTelemetry(exception);

            if (props != null)
            {
                foreach (var prop in props)
                {
                    telemetry.Properties[prop.Key] = prop.Value;
                }
            }
            telemetry.Properties["ExceptionId"] = exceptionId;

            _telemetryClient.TrackException(telemetry);
            return exceptionId;
        }

        public void TrackTrace(string message, SeverityLevel severityLevel = SeverityLevel.Information)
        {
            _telemetryClient.TrackTrace(message, severityLevel);
        }
    }
}
