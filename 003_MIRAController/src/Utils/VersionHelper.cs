namespace MIRAController.Utils
{
    public static class VersionHelper
    {
        /// <summary>
        /// The program assembly's version as text, such as "1.2.0.0".
        /// </summary>
        public static string GetCurrentApplicationVersionString()
        {
            return typeof(VersionHelper).Assembly.GetName().Version.ToString();
        }
    }
}
