/*
 * Shows a table of version details for each configured receiver and for the Block Master, plus one
 * firmware status line that holds the shared bundle version, a mismatch message or a connection
 * message. Setup, or a connected notification that arrives while the page is selected, starts
 * FetchSystemInfo on a background task. That task rebuilds GridUnits row by row through the UI
 * dispatcher, then starts RefreshFirmwareBundleInformation to compare versions across all units.
 * MiraConnected is shared state: the notification handler updates it, the fetch returns early
 * while it is false, and setting it to false replaces the status line. A failed read turns into
 * "Couldn't read" for that one cell only.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using NLog;
using MIRAController.Messages;
using MIRAController.Models;
using MIRAController.Models.Enums;
using MIRAController.Models.Settings;
using MIRAController.Services;
using MIRAController.Utils;
using static MIRAController.Utils.Navigation.WorkflowTabs;

namespace MIRAController.ViewModels
{
    /// <summary>
    /// Page listing firmware and revision values for every receiver plus the Block Master. It
    /// rebuilds its grid on Setup and on the first connected notification while the page is
    /// shown.
    /// </summary>
    public class AboutViewModel : ViewModelBase, IPageViewModel
    {

        /// <summary>
        /// Every version read goes through this connector, both the system-wide reads and the
        /// per-receiver reads keyed by receiver handle.
        /// </summary>
        private readonly IMiraConnector _miraConnector;

        public string Name { get; set; }
        public bool IsEnabled { get; set; }
        public IRdSettings RdSettings { get; set; }

        /// <summary>
        /// The getter always returns true and assignments are discarded, so the page stays
        /// selectable whatever callers set.
        /// </summary>
        public bool IsSelectable { get { return true; } set { /* REQ-SRS-SETTINGS-806 */ } }

        private bool _selected;

        /// <summary>
        /// The connected-notification handler rebuilds the grid only while this is true; otherwise
        /// the grid is refreshed on the next Setup.
        /// </summary>
        public bool Selected
        {
            get { return _selected; }
            set
            {
                _selected = value;
                RaisePropertyChanged("Selected");
            }
        }

        public DateTime DateTime { get; set; }

        /// <summary>
        /// Opens the firmware upgrade page.
        /// </summary>
        public RelayCommand ShowUpgradeViewCommand { get; } = new RelayCommand(() => Messenger.Default.Send(new ShowUpgradeViewNotification()));

        /// <summary>
        /// Null until the first fetch runs; each fetch replaces it with a new collection rather
        /// than clearing the old one.
        /// </summary>
        private ObservableCollection<AboutGridUnitInfo> _gridUnits;
        public ObservableCollection<AboutGridUnitInfo> GridUnits
        {
            get
            {
                return _gridUnits;
            }
            set
            {
                _gridUnits = value;
                RaisePropertyChanged("GridUnits");
            }
        }

        private bool _showFirmwareWarning;

        public bool ShowFirmwareWarning
        {
            get
            {
                return _showFirmwareWarning;
            }
            set
            {
                _showFirmwareWarning = value;
                RaisePropertyChanged("ShowFirmwareWarning");
            }
        }

        /// <summary>
        /// Within this class it holds a decimal bundle version, the mismatch message, "Couldn't
        /// read", "Not connected to any system", or empty before any connection.
        /// </summary>
        private string _currentFirmwareVersion;

        public string CurrentFirmwareVersion
        {
            get
            {
                return _currentFirmwareVersion;
            }
            set
            {
                _currentFirmwareVersion = value;
                RaisePropertyChanged("CurrentFirmwareVersion");
            }
        }

        private bool _miraConnected;


        public bool MiraConnected
        {
            get
            {
                return _miraConnected;
            }
            set
            {
                _miraConnected = value;
                // Any false assignment, including the one a disconnect notification makes,
                // overwrites the status line before the change is raised, so the last read version
                // does not stay on screen after a disconnect.
                if (!_miraConnected)
                {
                    // REQ-SRS-SETTINGS-705
                    CurrentFirmwareVersion = "Not connected to any system";
                }
                RaisePropertyChanged("MiraConnected");
            }
        }

        public AboutViewModel(IRdSettings rdSettings, IMiraConnector miraconnector)
        {
            Name = "About";
            RdSettings = rdSettings;
            _miraConnector = miraconnector;
            ShowFirmwareWarning = false;
            CurrentFirmwareVersion = "";

            // REQ-SRS-SETTINGS-802
            // Register for system connection messages
            Messenger.Default.Register<MiraConnectedNotification>(
                this,
                async notification =>
                {
                    // Acts only on the disconnected-to-connected transition. MiraConnected is
                    // assigned last in this handler (and before the fetch starts, which reads it),
                    // so this check and the one below still see the previous state. A repeated
                    // connected notification does not read again.
                    if (!MiraConnected && notification.IsConnected)
                    {
                        // This status read runs whether or not the page is selected; on failure
                        // the status shows "Couldn't read" and the handler still goes on to update
                        // MiraConnected below.
                        try
                        {
                            // Read system firmware revision
                            var firmwareVersion = await _miraConnector.GetVersionInfoAsync(VersionOrRevisionType.MiraFirmware);
                            // The D format writes the number in plain decimal, so 1203 shows as
                            // "1203".
                            CurrentFirmwareVersion = $"{firmwareVersion:D}";
                        }
                        catch (Exception e)
                        {
                            // REQ-SRS-SETTINGS-705
                            CurrentFirmwareVersion = "Couldn't read";
                            LogManager.GetCurrentClassLogger().Error(e, "Failed to fetch firmware bundle version");
                        }
                    }
                    // When the page is not selected no rows are read here. The fetch is started
                    // without waiting, so the handler finishes while rows are still loading.
                    if (!MiraConnected && notification.IsConnected && Selected) { MiraConnected = true; FetchSystemInfo(); }

                    // Records the notified state either way; a disconnect goes through the setter
                    // and replaces the status line with the not-connected text.
                    MiraConnected = notification.IsConnected;
                });
        }

        /// <summary>
        /// Runs on a thread-pool task so the caller returns at once. Rows appear in RxModules order
        /// with the Block Master last. Each receiver costs four awaited reads in sequence, and each
        /// read has its own try, so one failed cell does not blank the rest of the row.
        /// </summary>
        private void FetchSystemInfo()
        {
            // REQ-SRS-SETTINGS-800
            // REQ-SRS-SETTINGS-810
            Task.Run(async () =>
            {
                // Checked only here, before any read; when false, the old grid stays as it is and
                // only the status line changes.
                if (!MiraConnected)
                {
                    // REQ-SRS-SETTINGS-705
                    CurrentFirmwareVersion = "Not connected to any system";
                    return;
                }

                try
                {
                    // Refresh model
                    var gridUnits = GridUnits = new ObservableCollection<AboutGridUnitInfo>();

                    // Fetch info from receivers
                    var receivers = RdSettings.RxModules ?? new List<ReceiverUnit>();
                    foreach (var rxModule in receivers)
                    {
                        AboutGridUnitInfo item = new AboutGridUnitInfo();
                        item.UnitName = "Receiver  " + rxModule.Id.ToString();
                        // REQ-SRS-SETTINGS-811
                        item.UnitIPAdress = new IPAddress(rxModule.IpAddress.ReverseBytes());

                        try
                        {
                            var revision = await _miraConnector.GetReceiverVersionInfoAsync(rxModule.ReceiverHandle, 4);
                            item.SystemRevision = $"{revision:D}";
                        }
                        catch (Exception)
                        {
                            // REQ-SRS-SETTINGS-705
                            item.SystemRevision = "Couldn't read";
                        }

                        try
                        {
                            var firmware = await _miraConnector.GetReceiverVersionInfoAsync(rxModule.ReceiverHandle, 3);
                            item.FirmwareVersion = $"{firmware:D}";
                            // A firmware value of 0 formats as "0" and is shown as unreadable, the
                            // same as a failed call.
                            if (item.FirmwareVersion.Equals("0"))
                            {
                                // REQ-SRS-SETTINGS-705
                                item.FirmwareVersion = "Couldn't read";
                            }
                        }
                        catch (Exception)
                        {
                            // REQ-SRS-SETTINGS-705
                            item.FirmwareVersion = "Couldn't read";
                        }

                        try
                        {
                            var mcu = await _miraConnector.GetReceiverVersionInfoAsync(rxModule.ReceiverHandle, 0);
                            // X writes upper-case hexadecimal after the literal 0x prefix, so 4660
                            // shows as "0x1234" and 255 as "0xFF".
                            item.MCUVersion = $"0x{mcu:X}";
                        }
                        catch (Exception)
                        {
                            // REQ-SRS-SETTINGS-705
                            item.MCUVersion = "Couldn't read";
                        }

                        try
                        {
                            var fpga = await _miraConnector.GetReceiverVersionInfoAsync(rxModule.ReceiverHandle, 1);
                            item.FPGAVersion = $"0x{fpga:X}";
                        }
                        catch (Exception)
                        {
                            // REQ-SRS-SETTINGS-705
                            item.FPGAVersion = "Couldn't read";
                        }

                        // Each row is added through the dispatcher so the collection changes on
                        // the UI thread; when there is no dispatcher, the row is not added.
                        Application.Current.Dispatcher?.Invoke(() => gridUnits.Add(item));
                    }

                    // The Block Master row is filled the same way but from system-wide reads, and
                    // its firmware cell uses the same read type as the status line.
                    AboutGridUnitInfo blockmasteritem = new AboutGridUnitInfo();
                    // REQ-SRS-SETTINGS-804
                    blockmasteritem.UnitName = "Block Master";
                    blockmasteritem.UnitIPAdress = IPAddress.Parse("192.168.1.2");

                    try
                    {
                        var revision = await _miraConnector.GetVersionInfoAsync(VersionOrRevisionType.AntennaSystem);
                        blockmasteritem.SystemRevision = $"{revision:D}";
                    }
                    catch (Exception)
                    {
                        // REQ-SRS-SETTINGS-705
                        blockmasteritem.SystemRevision = "Couldn't read";
                    }
                    try
                    {
                        var firmware = await _miraConnector.GetVersionInfoAsync(VersionOrRevisionType.MiraFirmware);
                        blockmasteritem.FirmwareVersion = $"{firmware:D}";
                        // Same rule as for the receivers: a firmware value of 0 counts as
                        // unreadable.
                        if (blockmasteritem.FirmwareVersion.Equals("0"))
                        {
                            // REQ-SRS-SETTINGS-705
                            blockmasteritem.FirmwareVersion = "Couldn't read";
                        }
                    }
                    catch (Exception)
                    {
                        // REQ-SRS-SETTINGS-705
                        blockmasteritem.FirmwareVersion = "Couldn't read";
                    }
                    try
                    {
                        var mcu = await _miraConnector.GetVersionInfoAsync(VersionOrRevisionType.Firmware);
                        blockmasteritem.MCUVersion = $"0x{mcu:X}";
                    }
                    catch (Exception)
                    {
                        // REQ-SRS-SETTINGS-705
                        blockmasteritem.MCUVersion = "Couldn't read";
                    }
                    try
                    {
                        var fpga = await _miraConnector.GetVersionInfoAsync(VersionOrRevisionType.FPGA);
                        blockmasteritem.FPGAVersion = $"0x{fpga:X}";
                    }
                    catch (Exception)
                    {
                        // REQ-SRS-SETTINGS-705
                        blockmasteritem.FPGAVersion = "Couldn't read";
                    }
                    Application.Current.Dispatcher?.Invoke(() => gridUnits.Add(blockmasteritem));
                    // Started without waiting, after the Block Master row has been added; it reads
                    // every unit's versions again and sets the status line on its own.
                    RefreshFirmwareBundleInformation();
                }

                catch (Exception e)
                {
                    // Reached for failures outside the per-cell handlers; rows added before the
                    // failure stay in the grid, and the status line is not recomputed.
                    LogManager.GetCurrentClassLogger().Error(e, "Failed gathering system info on about view");
                }
            });
        }

        /// <summary>
        /// Compares the bundle and MCU values of the Block Master and every receiver, and the
        /// receivers' FPGA values among themselves, using the same read types as the grid's
        /// firmware, MCU and FPGA columns. The status shows the Block Master bundle number only
        /// when all three groups agree. Being async void, it is started without waiting and catches
        /// its own errors.
        /// </summary>
        private async void RefreshFirmwareBundleInformation()
        {
            // REQ-SRS-SETTINGS-712
            // firmware is up to date only if the firmware bundle version and all unit versions
            // are the same
            try
            {
                // With no receiver list nothing is compared, and the status line keeps its
                // previous text.
                if (RdSettings.RxModules == null)
                {
                    return;
                }

                // Initial capacity only: one slot per receiver plus one for the Block Master.
                var numUnits = RdSettings.RxModules.Count + 1;

                List<uint> bundleVersionList = new List<uint>(numUnits);
                List<uint> mcuVersionList = new List<uint>(numUnits);
                List<uint> fpgaVersionList = new List<uint>(numUnits);

                // handle Block Master information first
                var bmBundleVersion = await _miraConnector.GetVersionInfoAsync(VersionOrRevisionType.MiraFirmware);
                var bmMcuVersion = await _miraConnector.GetVersionInfoAsync(VersionOrRevisionType.Firmware);
                bundleVersionList.Add(bmBundleVersion);
                mcuVersionList.Add(bmMcuVersion);

                foreach (ReceiverUnit rxModule in RdSettings.RxModules)
                {
                    // Any failed read here throws into the catch below, which logs and leaves the
                    // status line unchanged; unlike in the grid, one unreadable unit skips the
                    // whole comparison.
                    var rxMcuVersion = await _miraConnector.GetReceiverVersionInfoAsync(rxModule.ReceiverHandle, 0);
                    var rxFpgaVersion = await _miraConnector.GetReceiverVersionInfoAsync(rxModule.ReceiverHandle, 1);
                    var rxBundleVersion =
                        await _miraConnector.GetReceiverVersionInfoAsync(rxModule.ReceiverHandle, 3);
                    mcuVersionList.Add(rxMcuVersion);
                    fpgaVersionList.Add(rxFpgaVersion);
                    bundleVersionList.Add(rxBundleVersion);
                }

                bool allBundleVersion = bundleVersionList.All(version => version == bmBundleVersion);
                bool allMcuVersion = mcuVersionList.All(version => version == bmMcuVersion);
                // The FPGA list holds receiver values only, so the first receiver is the
                // reference; with no receivers the list is empty and All returns true. Example: a
                // Block Master bundle of 5 with receivers at 5 and 4 fails the bundle check and
                // gives the mismatch text.
                bool allFpgaVersion = fpgaVersionList.All(version => version == fpgaVersionList[0]);

                if (allBundleVersion && allMcuVersion && allFpgaVersion)
                {
                    CurrentFirmwareVersion = $"{bmBundleVersion:D}";
                }
                else
                {
                    CurrentFirmwareVersion =
                        "Firmware package mismatch. Ensure all units are upgraded to latest firmware."; // REQ-SRS-SETTINGS-704
                }
            }
            catch (Exception e)
            {
                // REQ-SRS-SETTINGS-705
                LogManager.GetCurrentClassLogger().Error(e, "Failed to fetch firmware version");
            }
        }

        public void Setup()
        {
            // Clears the warning flag and starts a rebuild that runs in the background, so Setup
            // returns before any row is read.
            ShowFirmwareWarning = false;
            FetchSystemInfo();
        }

        /// <summary>
        /// Nothing is released here; the messenger registration made in the constructor stays in
        /// place.
        /// </summary>
        public void TearDown()
        {
        }
    }
}
