/*
 * Backs the display settings page: gain and contrast for the profile and top views, two filter
 * switches, vertical scale, measurement units and ground velocity. Each setter writes its value
 * into Settings.Default, saves it, broadcasts a message and raises a change. The gain setters send
 * all four gain and contrast values together, and the filter setters send both flags together.
 * Ground velocity and its limits are kept in the metre-based unit, converted to the chosen unit
 * whenever they are read and converted back when set. Setup reloads everything from the saved
 * settings; it runs at construction when the project is already set up, and on each project
 * notification that enables the page.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using MIRAController.Messages;
using MIRAController.Models;
using static MIRAController.Models.DisplayOptions;
using MIRAController.Models.Settings;
using MIRAController.Properties;
using MIRAController.Utils.Navigation;
using MIRAController.ViewModels.Utils;
using static MIRAController.Utils.Navigation.WorkflowTabs;

namespace MIRAController.ViewModels
{
    public class DisplaySettingsViewModel : ViewModelBase, IPageViewModel
    {
        private bool _isEnabled = true;
        /// <summary>
        /// Defaults used until Setup loads the saved values; the first gain message sent during
        /// Setup carries these for the fields not yet loaded.
        /// </summary>
        private float _profileViewGain = 0.1f;
        private float _profileViewContrast = 0.1f;
        private float _topViewGain = 0.1f;
        private float _topViewContrast = 0.1f;
        private IRdSettings _rdSettings;
        private bool _backgroundRemovalEnabled;
        private bool _bandPassFilterEnabled;
        private string _verticalScale;
        private string _measurementUnits;
        private DisplayOptions.MeasurementUnits _displayUnit;
        /// <summary>
        /// These three hold metre-based values; the public getters convert them on every read to
        /// the unit named in Settings.Default.MeasurementUnits.
        /// </summary>
        private double _minGroundVelocity;
        private double _maxGroundVelocity;
        private double _groundVelocity;

        public bool Selected { get; set; }

        /// <summary>
        /// The getter always returns true and assignments are discarded.
        /// </summary>
        public bool IsSelectable { get { return true; } set { /* REQ-SRS-SETTINGS-503 */ } }
        
        public string Name { get; set; }
        public bool IsUpdated { get; set; }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value; RaisePropertyChanged("IsEnabled"); }
        }

        /// <summary>
        /// REQ-SRS-SETTINGS-504
        /// </summary>
        public bool BackgroundRemovalEnabled
        {
            get { return _backgroundRemovalEnabled; }
            set
            {
                _backgroundRemovalEnabled = value;
                Settings.Default.BackgroundRemovalEnabled = _backgroundRemovalEnabled;
                Settings.Default.Save();
                // Both flags go out together, so during Setup the message sent when background
                // removal loads still carries the band-pass flag from before Setup.
                Messenger.Default.Send(new FilterSettingsUpdatedMessage{BandPassFilter = BandPassFilterEnabled, BackgroundRemoval = BackgroundRemovalEnabled});
                RaisePropertyChanged("BackgroundRemovalEnabled");
            }
        }
        
        /// <summary>
        ///  REQ-SRS-SETTINGS-505
        /// </summary>
        public bool BandPassFilterEnabled
        {
            get { return _bandPassFilterEnabled; }
            set
            {
                _bandPassFilterEnabled = value;
                Settings.Default.BandPassFilterEnabled = _bandPassFilterEnabled;
                Settings.Default.Save();
                Messenger.Default.Send(new FilterSettingsUpdatedMessage{BandPassFilter = BandPassFilterEnabled, BackgroundRemoval = BackgroundRemovalEnabled});
                RaisePropertyChanged("BandPassFilterEnabled");
            }
        }

        /// <summary>
        /// REQ-SRS-SETTINGS-507
        /// </summary>
        public float ProfileViewGain
        {
            get { return _profileViewGain; }
            set { _profileViewGain = value;
                Settings.Default.ProfileViewGain = _profileViewGain;
                Settings.Default.Save();
                // Every gain or contrast change sends a snapshot of all four values. During Setup
                // the four assignments send four messages, and the earlier ones still hold the 0.1
                // defaults or earlier values for fields not yet loaded. IsUpdated is set by each
                // of these, Setup included.
                Messenger.Default.Send(new GainChangedMessage{ProfileContrast = ProfileViewContrast, ProfileGain = ProfileViewGain, TopViewContrast = TopViewContrast, TopViewGain = TopViewGain});
                IsUpdated = true;
                RaisePropertyChanged("ProfileViewGain"); }
        }
        

        public float ProfileViewContrast { get { return _profileViewContrast; } set { _profileViewContrast = value;
                Settings.Default.ProfileViewContrast = _profileViewContrast;
                Settings.Default.Save();
                Messenger.Default.Send(new GainChangedMessage { ProfileContrast = ProfileViewContrast, ProfileGain = ProfileViewGain, TopViewContrast = TopViewContrast, TopViewGain = TopViewGain });
                IsUpdated = true;
                RaisePropertyChanged("ProfileViewContrast"); } }
        public float TopViewGain
        {
            get { return _topViewGain; }
            set
            {
                _topViewGain = value;
                Settings.Default.TopViewGain = _topViewGain;
                Settings.Default.Save();
                Messenger.Default.Send(new GainChangedMessage { ProfileContrast = ProfileViewContrast, ProfileGain = ProfileViewGain, TopViewContrast = TopViewContrast, TopViewGain = TopViewGain });
                IsUpdated = true;
                RaisePropertyChanged("TopViewGain");
            }
        }
        public float TopViewContrast
        {
            get { return _topViewContrast; }
            set { _topViewContrast = value;
                Settings.Default.TopViewContrast = _topViewContrast;
                Settings.Default.Save();
                Messenger.Default.Send(new GainChangedMessage { ProfileContrast = ProfileViewContrast, ProfileGain = ProfileViewGain, TopViewContrast = TopViewContrast, TopViewGain = TopViewGain });
                IsUpdated = true;
                RaisePropertyChanged("TopViewContrast"); }
        }
        public string VerticalScale
        {
            get { return _verticalScale; }
            set
            {
                // A null value is ignored: nothing is stored, saved, sent or raised.
                if (value == null)
                {
                    return;
                }
                // REQ-SRS-SETTINGS-506
                _verticalScale = value;
                Settings.Default.VerticalScale = _verticalScale;
                Settings.Default.Save();
                Messenger.Default.Send(new DisplaySettingsChangedMessage());
                RaisePropertyChanged("VerticalScale");
            }
        }
        /// <summary>
        ///  REQ-SRS-SETTINGS-502
        /// </summary>
        public string MeasurementUnits
        {
            get { return _measurementUnits; }
            set {
                if (value == null)
                {
                    return;
                }
                // Settings.Default.MeasurementUnits is written before the velocity properties are
                // touched below, because their getters read the unit from there and not from
                // DisplayUnit.
                _measurementUnits = value;
                Settings.Default.MeasurementUnits = value;
                Settings.Default.Save();
                Messenger.Default.Send(new DisplaySettingsChangedMessage());
                DisplayUnit = DisplayOptions.StringToMeasurementUnit(_measurementUnits);
                // Passes the stored value, read in the new unit, back in. It matches itself within
                // the 0.01 tolerance, so the setter only raises a change and the view rereads the
                // value in the new unit without a conversion or save.
                GroundVelocity = GroundVelocity;
                // The raw metre-based limits are assigned back to themselves only to raise
                // changes, so the view rereads Min and Max converted into the new unit.
                MaxGroundVelocity = _maxGroundVelocity;
                MinGroundVelocity = _minGroundVelocity;
                RaisePropertyChanged("MeasurementUnits");
            }
        }

        /// <summary>
        /// Since ground velocity is saved in m/s, conversion has to be done when it loads to determine
        /// min and max ground velocity values.
        /// </summary>
        public DisplayOptions.MeasurementUnits DisplayUnit
        {
            get { return _displayUnit; }
            set
            {
                _displayUnit = value;
                RaisePropertyChanged("DisplayUnit");
            }
        }

        /// <summary>
        /// REQ-SRS-SETTINGS-515
        /// </summary>
        public double MinGroundVelocity
        {
            // Converts from the metre unit to the saved unit on every read; a unit switch does not
            // change the stored limit itself.
            get { return UnitsConverter.ConvertBetweenUnits(DisplayOptions.MeasurementUnits.Meters, DisplayOptions.StringToMeasurementUnit(Settings.Default.MeasurementUnits), _minGroundVelocity); }
            set { _minGroundVelocity = value;
                RaisePropertyChanged("MinGroundVelocity"); }
        }
        public double MaxGroundVelocity
        {
            get { return UnitsConverter.ConvertBetweenUnits(DisplayOptions.MeasurementUnits.Meters, DisplayOptions.StringToMeasurementUnit(Settings.Default.MeasurementUnits), _maxGroundVelocity); }
            set { _maxGroundVelocity = value; RaisePropertyChanged("MaxGroundVelocity"); }
        }

        /// <summary>
        /// REQ-SRS-SETTINGS-516
        /// REQ-SRS-SETTINGS-521
        /// Modifying this to update along with measurement units ( when converting between u/s and m/s).
        /// </summary>
        public double GroundVelocity
        {
            // Reads the stored value in the current unit; the setter below compares against this
            // converted value, not the raw one.
            get { return UnitsConverter.ConvertBetweenUnits(DisplayOptions.MeasurementUnits.Meters, DisplayOptions.StringToMeasurementUnit(Settings.Default.MeasurementUnits), _groundVelocity); }
            set
            {
                // A value within 0.01 of the shown value counts as unchanged: only a change
                // notification is raised, and nothing is saved or broadcast.
                if (Math.Abs(GroundVelocity - value) < 0.01)
                {
                    // For example, with 100.000 shown, setting 100.005 gives a difference of
                    // 0.005, so only a change is raised.
                    RaisePropertyChanged("GroundVelocity");
                    return;
                }
                // The input is in the shown unit, so it is converted back to the metre unit before
                // it is stored and saved; Settings.Default.GroundVelocity holds the metre-based
                // value.
                _groundVelocity = UnitsConverter.ConvertBetweenUnits(DisplayOptions.StringToMeasurementUnit(Settings.Default.MeasurementUnits), DisplayOptions.MeasurementUnits.Meters, value);
                // REQ-SRS-SETTINGS-517
                Settings.Default.GroundVelocity = _groundVelocity;
                Settings.Default.Save();
                Messenger.Default.Send(new DisplaySettingsChangedMessage());
                RaisePropertyChanged("GroundVelocity");
            }
        }

        public IRdSettings RdSettings
        {
            get { return _rdSettings; }
            set
            {
                _rdSettings = value;
                RaisePropertyChanged("RdSettings");
            }
        }

        public DisplaySettingsViewModel(IRdSettings rdSettings)
        {
            Name = "Display";
            RdSettings = rdSettings;
            // REQ-SRS-SETTINGS-514
            Messenger.Default.Register<ProjectChangedNotification>(this, notification =>
                            {
                    // Each project notification sets IsEnabled, but only an enabling one reloads
                    // the settings; a disabling one leaves the values as they are.
                    IsEnabled = notification.IsProjectSetup;
                    if(IsEnabled) { Setup(); }
            });
            // if the settings have already been loaded, ie. open project
            if (rdSettings.IsSetup) { Setup(); }
        }

        /// <summary>
        /// Order matters: the units load before velocity so the velocity getters convert with the
        /// saved unit. Each later assignment goes through its setter, so loading also re-saves and
        /// re-broadcasts every value.
        /// </summary>
        public void Setup()
        {
            VerticalScale = Settings.Default.VerticalScale;
            MeasurementUnits = Settings.Default.MeasurementUnits;
            // Apply limit to the ground velocity upon startup
            double groundVelocity = Settings.Default.GroundVelocity;
            // Clamps the saved metre-based velocity into 33 to 300, the same bounds set as the
            // limits below; for example, 20 becomes 33 and 500 becomes 300.
            if (groundVelocity < 33) groundVelocity = 33;
            if (groundVelocity > 300) groundVelocity = 300;
            // Written to the field directly, skipping the setter, so the clamped value is neither
            // saved nor broadcast here and the tolerance check does not apply.
            _groundVelocity = groundVelocity;
            RaisePropertyChanged("GroundVelocity");
            // REQ-SRS-DSP-309
            // REQ-SRS-SETTINGS-515
            MinGroundVelocity = 33;
            // REQ-SRS-SETTINGS-516
            MaxGroundVelocity = 300;

            TopViewGain = Settings.Default.TopViewGain;
            TopViewContrast = Settings.Default.TopViewContrast;
            ProfileViewGain = Settings.Default.ProfileViewGain;
            ProfileViewContrast = Settings.Default.ProfileViewContrast;

            BackgroundRemovalEnabled = Settings.Default.BackgroundRemovalEnabled;
            BandPassFilterEnabled = Settings.Default.BandPassFilterEnabled;
        }

        public void TearDown()
        {
            // Only the project settings are saved here; each display value was already saved by
            // its own setter.
            _rdSettings.SaveSettings();
        }
    }
}
