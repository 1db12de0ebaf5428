/*
 * Runs the telemetry SDK through one cycle: it creates a configuration file in the program's
 * folder, sets the product data, starts, tracks one event and stops. Each call's result passes
 * through Check, which turns anything but Ok into an InvalidOperationException. That exception, or
 * a failed creation, is printed to standard error with exit code 1. After the SDK is disposed, the
 * event record beside the configuration file is printed if it exists.
 */
using System;
using System.IO;
using GARNOVIO;

namespace GarnovioExample
{
    /// <summary>
    /// Creates an RUISDK on the telemetry SDK beside this program (off Windows, the stand-in built from
    /// stubs/fennovoSDK), configures and starts it, tracks one event and stops it.
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string configFile = Path.Combine(folder, "GarnovioExample.cfg");
            try
            {
                // The record file below is read only after this block has disposed the SDK.
                using (RUISDK sdk = new RUISDK(false, folder))
                {
                    Check(sdk.CreateConfig(configFile, "GarnovioExample", "Garnovio example", "http://127.0.0.1:8080/", 0, "", false, false), "CreateConfig");
                    Check(sdk.SetProductData("Standard", "en", "1.0", "1"), "SetProductData");
                    Check(sdk.StartSDK(), "StartSDK");
                    Check(sdk.TrackEvent("Usage", "StartMeasurement"), "TrackEvent");
                    Check(sdk.StopSDK(1), "StopSDK");
                    Console.WriteLine("SDK " + sdk.GetSDKVersion() + ", client " + sdk.GetClientID() + ": event tracked and synced.");
                }
            }
            catch (Exception e) when (e is RUISDKCreationException || e is InvalidOperationException)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            // The record's path is the configuration path with ".events" appended, e.g.
            // GarnovioExample.cfg.events. When it is absent, nothing is printed and the exit code
            // is still 0.
            string record = configFile + ".events";
            if (File.Exists(record))
            {
                Console.WriteLine("Record " + record + ":");
                Console.Write(File.ReadAllText(record));
            }
            return 0;
        }

        /// <summary>
        /// The message names the failed call and gives the result as its integer value.
        /// </summary>
        private static void Check(FENNOVOResult result, string call)
        {
            if (result != FENNOVOResult.Ok)
            {
                throw new InvalidOperationException(call + " failed with result " + (int)result + ".");
            }
        }
    }
}
