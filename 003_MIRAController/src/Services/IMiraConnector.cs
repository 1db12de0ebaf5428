using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using static MIRAController.Services.MiraComLib;
using MIRAController.Models;
using MIRAController.Models.Enums;

using static MIRAController.Models.Firmware;

namespace MIRAController.Services
{
    /// <summary>
    /// Hardware calls return a Task so callers can await round trips to the master. The members at
    /// the end of the interface are synchronous.
    /// </summary>
    public interface IMiraConnector
    {
        /// <summary>
        /// Connects to the MIRA System.
        /// This method is used to establish a connection to the MIRA antenna.
        /// If the method fails due to some exception, the method will return an approprioate error code.
        /// </summary>
        Task MiraMasterConnectAsync();

        /// <summary>
        /// Connects to the MIRA master without changing some parameters.
        /// It should be used only during measurements
        /// </summary>
        Task MiraMasterReConnectDuringMeasurementAsync();

        /// <summary>
        /// Start a graceful system reboot of Mira Master and all Mira Receiver Units. It take about 60 seconds till the system is available again!
        /// </summary>
        Task ResetMasterAsync();

        /// <summary>
        /// Gets the operational status of a MIRA System.
        /// If the method fails due to some exception, the method will return an approprioate error code.
        /// </summary>
        Task<int> GetStatusAsync();

        /// <summary>
        /// Gets the active receiver units.
        /// </summary>
        Task<IList<ReceiverUnit>> GetReceiversAsync();

        /// <summary>
        /// Starts the MIRA measurement by sending the start command to the MIRA master.
        /// To be able to use this method, the MIRA System needs to be connected and data acquisition be ready to be able to start a measurement.
        /// If the method fails because of some exception, the method will return an approprioate error code.
        /// </summary>
        Task<int> StartAsync();

        /// <summary>
        /// Stops the MIRA measurement by sending the stop command to the MIRA master.
        /// If the method fails because of some exception, the method will return an approprioate error code.
        /// </summary>
        /// <returns>Return 0 on success</returns>
        Task<int> StopAsync(bool measurementActive);

        /// <summary>
        /// Sets the GPR transmit state of all TX Units to inactive.
        /// </summary>
        Task<int> SwitchOffTxAsync();

        /// <summary>
        /// Enabled USB battery charging.
        /// </summary>
        Task<int> SetUSBChargingEnabledAsync(bool enable);

        /// <summary>
        /// Gets the USB battery charging status.
        /// </summary>
        Task<int> GetUSBChargingEnabledAsync();

        /// <summary>
        /// Gets the battery state of a MIRA System.
        /// If the method fails because of some exception, the method will return an approprioate error code.
        /// </summary>
        Task<CBatteryState[]> GetInitialBatteryStatesAsync();

        /// <summary>
        /// Gets the measurements.
        /// </summary>
        Task<TraceCollection> GetTracesAsync();

        /// <summary>
        /// Gets receiver parameters e.g. time range, burst mode,...
        /// </summary>
        /// <param name="receiver">The unique id of the receiver.</param>
        Task<CTraceProperty> GetReceiverSettingsAsync(uint receiver);

        /// <summary>
        /// Sets the receiver parameters e.g. time range, burst mode,...
        /// </summary>
        /// <param name="receiver">The unique id of the receiver.</param>
        Task<int> SetReceiverSettingsAsync(uint receiver, CTraceProperty receiverSettings);

        /// <summary>
        /// Gets the wheel properties. It has to be defined IP- and MAC-Adress of MIRA Master.
        /// </summary>
        Task<CWheelProperty> GetWheelPropertiesAsync();

        /// <summary>
        /// Gets the number of ticks counted by the referred Mira Receiver. It has to be defined IP- and MAC-Adress of MIRA Master.
        /// </summary>
        Task<int> GetEncoderTickCount(uint index);

        /// <summary>
        /// Sets the wheel properties.
        /// </summary>
        Task<int> SetWheelPropertiesAsync(CWheelProperty cWheelProperty);

        /// <summary>
        /// Sets the trigger property of the MIRA System.
        /// </summary>
        Task<int> SetTriggerPropertyAsync(CTriggerProperty cTriggerProperty);

        /// <summary>
        /// Gets the version info about the MiraControl library.
        /// </summary>
        Task<uint> GetApiVersionAsync();

        /// <summary>
        /// Gets the system variant of the connected MIRA
        /// </summary>
        Task<MiraSystemVariant> GetMiraSystemVariantAsync();

        /// <summary>
        /// Sends the shooting table to the MIRA System.
        /// </summary>
        Task SendShootingTableAsync(uint numberOfTransmitters, uint numberOfReceivers, uint[] rows);

        /// <summary>
        /// Finalize setting procedures after sending shooting tabel
        /// </summary>
        Task FinalizeSettingsAsync();

        /// <summary>
        /// Sets the subscription property of the MIRA System.
        /// </summary>
        Task SetSubscriptionAsync(CSubscriptionProperty subProp);

        /// <summary>
        /// Gets the subscription property of the MIRA System.
        /// </summary>
        Task<CSubscriptionProperty> GetSubscriptionAsync();

        /// <summary>
        /// Gets the error code of the MIRA System.
        /// </summary>
        Task<IList<byte>> GetErrorAsync();

        /// <summary>
        /// Cleanup MiraCom for new cnnenction setup
        /// </summary>
        Task CleanupMiraComAsync();

        /// <summary>
        /// Stops and reset data aquisition of the MIRA Receivers.
        /// </summary>
        Task ResetMiraReceiversAsync();


        /// <summary>
        /// Returns an int status, like StartAsync and StopAsync. StopAsync documents 0 as success.
        /// </summary>
        Task<int> Discover();

        /// <summary>
        /// Get version information
        /// </summary>
        Task<uint> GetVersionInfoAsync(VersionOrRevisionType type);
        /// <summary>
        /// The receiver is addressed by a native IntPtr handle here, not by the uint receiver id
        /// used in GetReceiverSettingsAsync. Here type is a raw int, while the master getter takes
        /// VersionOrRevisionType.
        /// </summary>
        Task<uint> GetReceiverVersionInfoAsync(IntPtr receiver, int type);
        /// <summary>
        /// Here type is a raw int, so callers convert from VersionOrRevisionType themselves.
        /// </summary>
        Task<int> SetVersionInfoAsync(int type, uint version);
        Task<int> SetReceiverVersionInfoAsync(IntPtr receiver, int type, uint version);

        /// <summary>
        /// Firmware upgrade of the MIRA master
        /// </summary>
        Task<int> UpgradeMiraMasterAsync(string path, UpgradeTarget target);
        /// <summary>
        /// Like the receiver version calls, this takes a native receiver handle, not the uint id
        /// used by the settings methods.
        /// </summary>
        Task<int> UpgradeMiraReceiverAsync(IntPtr receiver, string path, UpgradeTarget target);

        /// <summary>
        /// Get/Set ecoder wheel revolution mode and (MILE version only) one interval mode
        /// </summary>
        Task<uint> SetWheelEncoderMode(EncoderWheelOptions encoderWheelOption);
        /// <summary>
        /// Returns the mode as a raw uint rather than an EncoderWheelOptions value. The setter's
        /// result is also uint, unlike the int status most setters return.
        /// </summary>
        Task<uint> GetWheelEncoderModeAsync();

        /// <summary>
        /// Get/Set GPS antenna for using time lock        
        /// </summary>
        Task<int> SetGpsAntennaForTimeLock(TimeLockAntenna GpsAntennaForTimeLock);
        /// <summary>
        /// Returns the antenna as a raw int rather than a TimeLockAntenna value.
        /// </summary>
        Task<int> GetGpsAntennaForTimeLock();

        /// <summary>
        /// Set IP address of Mira Controller, which sill be the target of UDP packet containing NMEA data
        /// </summary>
        Task<bool> SetMiraControllerIpAddressAsync(uint address);

        /// <summary>
        /// Get/Set GPIO settings        
        /// </summary>        
        Task<CPowerProperty> GetPowerPropertiesAsync();
        /// <summary>
        /// Takes the whole CPowerProperty and replaces every field. To change one field, read it
        /// with GetPowerPropertiesAsync, edit it, then write it back.
        /// </summary>
        Task<int> SetPowerPropertiesAsync(CPowerProperty cPowerProperty);
        /// <summary>
        /// noOfTuples is passed alongside both arrays, so delayperiod and clippedSamples must each
        /// hold at least that many entries.
        /// </summary>
        Task<CSignalProperty> GetCalibrationSettingsAsync(IntPtr receiver, uint noOfTuples, CDelayPeriod[] delayperiod, ClippedSamples[] clippedSamples);
        /// <summary>
        /// The same length rule applies: both arrays need at least noOfTuples entries.
        /// </summary>
        Task<int> SetCalibrationSettingsAsync(IntPtr receiver, uint noOfTuples, CDelayPeriod[] delayperiod, ClippedSamples[] clippedSamples);

        /// <summary>
        /// The delay is read as a raw uint. The setter reports an int status.
        /// </summary>
        Task<uint> GetDelayAdjustmentAsync();
        Task<int> SetDelayAdjustmentAsync(uint delayValue);

        Task StartConsumingAsync();
        Task<int> AcquireGpsTimeLock();

        /// <summary>
        /// The result is a nullable struct, so check HasValue before using it.
        /// </summary>
        CTraceProperty? CreateTraceProperty(ushort nrOfRuns, ushort nrOfStacks, ushort nrOfSamples);
        /// <summary>
        /// Synchronous: the caller waits until the reply arrives or the timeout runs out.
        /// </summary>
        PingReply PingSystem(int timeout, byte[] buffer, PingOptions pingOptions);
        /// <summary>
        /// Unlike the calls above, this and IsAntennaConnected are synchronous.
        /// </summary>
        void SetConnected(bool isConnected);
        bool IsAntennaConnected();
    }
}
