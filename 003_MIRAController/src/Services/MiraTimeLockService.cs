using System;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MIRAController.Messages;
using NLog;

namespace MIRAController.Services
{
    /// <summary>
    /// This class is used to keep track of the MIRA time lock status. This is implemented in order not to create more communication than needed with MIRA during a measurement.
    /// </summary>
    public class MiraTimeLockService : IMiraTimeLockService
    {
        /// <summary>
        /// A confirmed lock counts as current for this long before the device is asked again.
        /// </summary>
        private const int DefaultInterval = 12 * 60 * 60 * 1000; // 12 hours = 43 200 000 ms

        private bool _miraHasConfirmedTimeLock;
        private DateTime _lastTimeLockCheckDate;
        private readonly SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);
        private readonly int _checkIntervalMilliSeconds;
        private readonly IMiraConnector _miraConnector;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public bool MiraHasConfirmedTimeLock
        {
            get => _miraHasConfirmedTimeLock;
            set
            {
                if (_miraHasConfirmedTimeLock != value)
                {
                    _logger.Info($"Time lock status changed: Time lock = {value}");
                }

                // The timestamp moves only on a confirmed lock. A false value does not touch it,
                // but HasTimeLock fails on the flag anyway.
                _miraHasConfirmedTimeLock = value;
                if (_miraHasConfirmedTimeLock)
                {
                    _lastTimeLockCheckDate = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// This constructor is used to set the default checking interval.
        /// </summary>
        [PreferredConstructor]
        public MiraTimeLockService(IMiraConnector miraConnector, IEventAggregator eventAggregator) : this(miraConnector,
            DefaultInterval, eventAggregator)
        {

        }

        public MiraTimeLockService(IMiraConnector miraConnector, int checkIntervalMilliSeconds,
            IEventAggregator eventAggregator)
        {
            _miraConnector = miraConnector;
            _checkIntervalMilliSeconds = checkIntervalMilliSeconds;
            eventAggregator.GetEvent<DualWheelPositionMessage>().Subscribe(
                UpdateTimeLockStatus,
                e =>
                {
                    _logger.Error(e, $"Time lock status subscription failure: {e.Message}");
                },
                () =>
                {
                    _logger.Info($"Time lock status subscription completed.");
                });
        }

        private void UpdateTimeLockStatus(DualWheelPositionMessage msg)
        {
            // Only a value of exactly 1 at index 2 confirms the lock. Any other value clears it.
            MiraHasConfirmedTimeLock = msg.AdditionalData.Data[2] == 1;
        }

        /// <summary>
        /// Returns if the Mira has a time lock or not by looking at the last received message.
        /// </summary>
        public bool HasTimeLock()
        {
            if (!_miraConnector.IsAntennaConnected())
            {
                _logger.Error("HasTimeLock(): Antenna is not connected");
                return false;
            }

            // With the default interval, a lock confirmed 11 hours ago still counts, and one
            // confirmed 13 hours ago does not.
            return _miraHasConfirmedTimeLock && DateTime.UtcNow < _lastTimeLockCheckDate.AddMilliseconds(_checkIntervalMilliSeconds);
        }

        /// <summary>
        /// This method is executed to check wether Mira has a time lock. If not it will contact Mira to check.
        /// </summary>
        public async Task CheckHavingTimeLockAsync()
        {
            // Lets one caller query the device at a time. A waiting caller then usually finds the
            // fresh lock in HasTimeLock and skips a second query.
            await _semaphoreSlim.WaitAsync();
            
            try
            {
                if (HasTimeLock())
                {
                    return;
                }

                // HasTimeLock also returns false when the antenna is disconnected. This check
                // stops that case from reaching the device.
                if (!_miraConnector.IsAntennaConnected())
                {
                    return;
                }

                var timeLock = await _miraConnector.AcquireGpsTimeLock();
                MiraHasConfirmedTimeLock = timeLock == 1; // Update the Status
            }
            finally
            {
                // Releasing in finally keeps a failed device query from blocking later callers.
                _semaphoreSlim.Release();
            }
        }
    }
}
