/*
 * Lets the user pick an antenna and switch the application between demo mode and live mode.
 * Picking an antenna drives RunInDemoMode, and changing that flag asks the user whether to
 * restart. On Yes, the choice is saved to the application settings and the app restarts. On No,
 * the flag is reverted and the antenna selection is put back to match it. Setup reads the startup
 * demo flag and picks the matching antenna. In demo mode it also sets timer-triggered acquisition
 * values on the shared settings.
 */
using System;
using System.Diagnostics;
using System.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using MIRAController.Messages;
using MIRAController.Models;
using MIRAController.Models.Enums;
using MIRAController.Models.Settings;
using MIRAController.Services;
using MIRAController.Utils;
using MIRAController.ViewModels.Utils;
using NLog;

namespace MIRAController.ViewModels.Setting
{
    public class AdvancedViewModel : ViewModelBase, IPageViewModel
    {
        private readonly IMiraConnector _miraConnector;
        private bool _miraConnected;
        private Antenna? _selectedAntenna;
        private IRdSettings _rdSettings;
        private bool _runInDemoMode;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private MiraSystemVariant _miraSystemVariant = MiraSystemVariant.Rev1;

        public AdvancedViewModel(IRdSettings rdSettings, IMiraConnector miraConnector)
        {
            Name = "Demo";
            IsEnabled = true;
            RdSettings = rdSettings;
            _miraConnector = miraConnector;
            // Keeps MiraConnected in step with connection notifications broadcast through the
            // MvvmLight messenger, registered against this instance.
            Messenger.Default.Register<MiraConnectedNotification>(this,
                notification => { MiraConnected = notification.IsConnected; });
        }

        public bool Selected { get; set; }
        public string Name { get; set; }
        

        public bool IsSelectable { get; set; }

        public bool MiraConnected
        {
            get => _miraConnected;
            set
            {
                _miraConnected = value;
                RaisePropertyChanged(nameof(MiraConnected));
            }
        }

        public MiraSystemVariant MiraSystemVariant
        {
            get => _miraSystemVariant;
            set
            {
                if (_miraSystemVariant == value)
                    return;
                _miraSystemVariant = value;
                RaisePropertyChanged(nameof(MiraSystemVariant));
            }
        }
        

        /// <summary>
        /// _runInDemoMode is copied from App before SelectedAntenna is set. The antenna setter then
        /// finds RunInDemoMode unchanged and shows no restart prompt during startup. In demo mode
        /// it writes 4 stacks, a timer trigger and an interval of 5 into the shared project
        /// settings.
        /// </summary>
        public void Setup()
        {
            _runInDemoMode = App.RunInDemoMode;
            if (_runInDemoMode)
            {
                SelectedAntenna = Antenna.DemoAntenna;
                _rdSettings.ProjectSettings.Stacks = 4;
                _rdSettings.ProjectSettings.TriggerProperty.Source = Models.Triggers.TriggerProperty.TSource.Timer;
                _rdSettings.ProjectSettings.TimeInterval = 5;
            }
            else
            {
                SelectedAntenna = Antenna.MIRA500HDR;
            }
        }

        public Antenna? SelectedAntenna
        {
            get => _selectedAntenna;
            set
            {
                if (_selectedAntenna == value)
                    return;
                _selectedAntenna = value;
                // The antenna choice decides demo mode: the demo antenna turns it on and any other
                // value turns it off, which may trigger the restart prompt below.
                RunInDemoMode = _selectedAntenna == Antenna.DemoAntenna;
                RaisePropertyChanged(nameof(SelectedAntenna));
            }
        }
        
        public void TearDown()
        {
        }
        public bool IsEnabled { get; set; }

        public IRdSettings RdSettings
        {
            get => _rdSettings;
            set {
                _rdSettings = value;
                RaisePropertyChanged(nameof(RdSettings));
            }
        }
        
        public bool RunInDemoMode
        {
            get => _runInDemoMode;
            set
            {
                if (_runInDemoMode == value)
                    return;
                _runInDemoMode = value;
                var result = System.Windows.MessageBox.Show(
                    "MIRA Controller needs to be restarted in order to reflect this change \n\nDo you want to restart?",
                    "Warning", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Exclamation);
                if (result == System.Windows.MessageBoxResult.Yes)
                {
                    // When leaving demo mode, every process whose name starts with "MiraServer" is
                    // killed before the restart.
                    if (!_runInDemoMode)
                    {
                        //Kill connections
                        Process.GetProcesses()
                            .Where(x => x.ProcessName.StartsWith("MiraServer"))
                            .ToList()
                            .ForEach(x => x.Kill());
                    }

                    // The flag is stored as the string "1" or "0" and saved before restarting.
                    Properties.Settings.Default.RunInDemoMode = _runInDemoMode ? "1" : "0";
                    Properties.Settings.Default.Save();

                    ProcessUtils.RestartApplication();
                }
                else if (result == System.Windows.MessageBoxResult.No)
                    _runInDemoMode = !_runInDemoMode;

                // Realigns the antenna with the final flag, so after a No answer the selection
                // reverts. The nested RunInDemoMode assignment then matches and returns at the
                // guard.
                SelectedAntenna = _runInDemoMode ? Antenna.DemoAntenna : Antenna.MIRA500HDR;
            }
        }
    }
}
