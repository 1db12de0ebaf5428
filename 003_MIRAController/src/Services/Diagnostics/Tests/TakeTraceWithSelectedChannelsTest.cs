/*
 * Checks that a trace can be taken on all configured channels and that a plausible trace time
 * follows. Run fails early without a connected antenna, subscribes to TraceTimeMessage, requests
 * traces, maps the collection status to failures, then waits about three seconds for OnTraceTime
 * to set the valid flag or an invalid-time message. The subscription is disposed on every return.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MIRAController.Messages;
using MIRAController.Models;
using MIRAController.Models.Positioning;
using MIRAController.Services.Diagnostics.Models;

namespace MIRAController.Services.Diagnostics.Tests
{
	public class TakeTraceWithSelectedChannelsTest :ISystemDiagnosticsTest
	{
		private readonly IMiraConnector _miraConnector;
		private readonly IEventAggregator _eventAggregator;
		private bool _hasReceivedValidTimestamp;
		private string _invalidTimestampMessage;

		public string Id => "TAKE_TRACE";

		public TakeTraceWithSelectedChannelsTest(IMiraConnector miraConnector, IEventAggregator eventAggregator)
		{
			_miraConnector = miraConnector;
			_eventAggregator = eventAggregator;
		}

		public async Task<SystemDiagnosticsTestResult> Run(CancellationToken cancelationToken)
		{
			if (!_miraConnector.IsAntennaConnected())
				return new SystemDiagnosticsTestResult
				{
					Status = TestResultStatus.Failed,
					Message = "Not connected to any system"
				};
			
			// Subscribing before GetTracesAsync ensures that trace times published while that
			// request runs are seen.
			using (_eventAggregator.GetEvent<TraceTimeMessage>().Subscribe(OnTraceTime, e =>
			{
				throw e;
			}))
			{
				var result = await _miraConnector.GetTracesAsync();

				// Cancellation is only checked after the trace request has completed.
				if (cancelationToken.IsCancellationRequested)
					return SystemDiagnosticsTestResult.Canceled;

				if (result.Status == TraceCollection.ResultStatus.NoChannelsConfigured)
				{
					return new SystemDiagnosticsTestResult
					{
						Status = TestResultStatus.Failed,
						Message = "No channels configured"
					};
				}

				if (result.Status == TraceCollection.ResultStatus.LessReceiversThanConfigured)
				{
					return new SystemDiagnosticsTestResult
					{
						Status = TestResultStatus.Failed,
						Message = $"Did not retreive the expected amount of traces, got {result.Length} but expected {result.ConfiguredChannels}"

					};
				}

				// Checks after the traces return and after each of three one-second waits. A valid
				// timestamp wins over an invalid one.
				for (var i = 0; i < 3; i++)
				{
					if (_hasReceivedValidTimestamp)
						return SystemDiagnosticsTestResult.Success;

					if (cancelationToken.IsCancellationRequested)
						return SystemDiagnosticsTestResult.Canceled;

					if (_invalidTimestampMessage != null)
					{
						return new SystemDiagnosticsTestResult
						{
							Status = TestResultStatus.Failed,
							Message = "System was able to take a trace on all channels but received trace time is considered invalid, " + _invalidTimestampMessage
						};
					}

					await Task.Delay(1000);
				}

				// A trace time judged invalid during the last wait is not reported here; only a
				// valid one changes the outcome.
				if (_hasReceivedValidTimestamp)
					return SystemDiagnosticsTestResult.Success;

				return new SystemDiagnosticsTestResult
				{
					Status = TestResultStatus.Failed,
					Message = "System was able to take a trace on all channels but did not receive any trace time"
				};
			}
		}

		private void OnTraceTime(TraceTimeMessage traceTime)
		{
			// Any trace time later than six months before the current UTC time counts as valid,
			// future times included; e.g. a time seven months old stores a message showing both
			// times instead.
			if (DateTime.UtcNow.AddMonths(-6) < traceTime.TraceTime)
			{
				_hasReceivedValidTimestamp = true;
			}
			else
			{
				// A later invalid time overwrites this message, and it does not clear a valid flag
				// that was set earlier.
				_invalidTimestampMessage = $"difference between computer utc time and GNSS time is too big (GpsTime={traceTime.TraceTime} ComputerUtcTime={DateTime.UtcNow})";
			}
		}
	}
}
