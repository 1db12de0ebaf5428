/*
 * Builds a FullSystemTest from a fixed set of six new test instances, sharing the injected event
 * aggregator, connector and time-lock service among them and handing the one cancellation token to
 * the runner. Because every call creates new tests, state a test holds, such as received-event
 * flags, never carries over between runs.
 */
using System.Collections.Generic;
using System.Threading;
using MIRAController.Services.Diagnostics.Tests;

namespace MIRAController.Services.Diagnostics
{
	public class FullSystemTestFactory : IFullSystemTestFactory
	{
		private readonly IEventAggregator _eventAggregator;
		private readonly IMiraConnector _miraConnector;
		private readonly IMiraTimeLockService _miraTimeLockService;

		public FullSystemTestFactory(IEventAggregator eventAggregator, IMiraConnector miraConnector, IMiraTimeLockService miraTimeLockService)
		{
			_eventAggregator = eventAggregator;
			_miraConnector = miraConnector;
			_miraTimeLockService = miraTimeLockService;
		}

		public FullSystemTest CreateFullSystemTest(CancellationToken cancelationToken)
		{
			return new FullSystemTest(new List<ISystemDiagnosticsTest>
			{
				new GpsTest(_eventAggregator),
				new TimeLockTest(_miraTimeLockService),
				new FirewallTest(),
				new WheelEncoderModeTest(_miraConnector),
				new GnssAntennaTest(_miraConnector),
				new TakeTraceWithSelectedChannelsTest(_miraConnector, _eventAggregator)
			}, cancelationToken);
		}
	}
}
