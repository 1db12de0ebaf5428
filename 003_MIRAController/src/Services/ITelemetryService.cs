/*
 * Records events, exceptions and trace messages with optional string properties, using Application
 * Insights severity levels, and can flush what is pending.
 */
using System;
using System.Collections.Generic;
using Microsoft.ApplicationInsights.DataContracts;

namespace MIRAController.Services
{
    public interface ITelemetryService
    {
        void Flush();

        void TrackEvent(string eventName, IDictionary<string, string> props = null);

        string TrackException(Exception exception, IDictionary<string, string> props = null);

        void TrackTrace(string message, SeverityLevel severityLevel = SeverityLevel.Information);
    }
}
