/*
 * Backs the prepare tab, where the user picks application area, antenna system, positioning and
 * carrier solution for the current project and sees the matching help links and instruction steps.
 * Setup must run before the selection setters are used: it loads or creates the project plan and
 * seeds each selection from that plan and from the project settings. The setters then refresh
 * links and instructions as the choices change. TearDown saves the plan, copies any changed
 * positioning or carrier choice into the project settings and saves those settings once if
 * anything changed. The instruction command opens help dialogs or publishes a page-change message.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Web;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using MahApps.Metro.Controls.Dialogs;
using MIRAController.Messages;
using MIRAController.Models;
using static MIRAController.Models.Constants;
using MIRAController.Models.Enums;
using MIRAController.Models.Settings;
using MIRAController.Services;
using MIRAController.Utils;
using MIRAController.Utils.Navigation;
using MIRAController.ViewModels.Dialogs;
using MIRAController.Views.Dialogs;
using NLog;

namespace MIRAController.ViewModels
{
    public class PrepareViewModel : ViewModelBase, IPageViewModel
    {
        private readonly IRdSettings _rdSettings;
        private readonly IEventAggregator _eventAggregator;
        private readonly IProjectPlanRepository _projectPlanRepository;
        private readonly IPositioningDevice _positioningDevice;
        protected readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Keys are the lowercase names kept in _positioningOptions; since the UI shows them with a
        /// capital first letter, every lookup against this map compares in lower case.
        /// </summary>
        private readonly Dictionary<string, PositioningTypes> _positionTypeNameMapping = new Dictionary<string, PositioningTypes>
        {
            {"external GNSS", PositioningTypes.RtkGps},
            {"Total Station", PositioningTypes.TotalStation},
            {"no positioning", PositioningTypes.NoPositioning},
        };

        /// <summary>
        /// Keyed by the same constants as _applicationAreas; SelectedApplicationArea indexes this
        /// map directly, so each offered area needs an entry here or the setter throws
        /// KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, string> areaLinks = new Dictionary<string, string>
        {
            { ApplicationAreaNames.Archaeology, "https://www.gpr-vendor.example/archaeology/" },
            { ApplicationAreaNames.AsphaltInvestigation, "https://www.gpr-vendor.example/asphalt-investigations/" },
            { ApplicationAreaNames.BedrockMapping, "https://www.gpr-vendor.example/bedrock-mapping/" },
            { ApplicationAreaNames.ConcreteAndRebar, "https://www.gpr-vendor.example/concrete-and-rebar-investigations/" },
            { ApplicationAreaNames.RoadInvestigationAndMapping, "https://www.gpr-vendor.example/road-investigation/" },
            { ApplicationAreaNames.UtilityLocating, "https://www.gpr-vendor.example/utility-locating/ " },
        };

        /// <summary>
        /// Holds the same two names Setup treats as preferred systems, since SelectedAntennaSystem
        /// indexes this map directly.
        /// </summary>
        private readonly Dictionary<string, string> antennaSystemLinks = new Dictionary<string, string>
        {
            { "MIRA HDR", "https://www.gpr-vendor.example/?pid=21-005910" },
            { "MIRA Compact", "https://www.gpr-vendor.example/?pid=21-005995" }
        };

        /// <summary>
        /// "no positioning" has no entry, so choosing it leaves the positioning link text empty.
        /// </summary>
        private readonly Dictionary<string, string> positioningLinks = new Dictionary<string, string>
        {
            { "external GNSS", "https://www.gpr-vendor.example/mira-controller-positioning" },
            { "Total Station", "https://www.gpr-vendor.example/mira-controller-positioning" },
        };

        /// <summary>
        /// A new command is built on each read of the property; the view passes one of the strings
        /// handled below as the parameter.
        /// </summary>
        public ICommand InstructionCommand => new RelayCommand<string>(async (parameter) =>
        {
            switch (parameter)
            {
                case "FirewallDialog":
                    // A failure to show the dialog is logged with its message only and not
                    // rethrown, so the UI just shows nothing.
                    try
                    {
                        var dialog = new FirewallHelp
                        {
                            DataContext = new FirewallHelpViewModel(),
                        };
                        await new CustomDialogManager().ShowDialogAsync(dialog, new MetroDialogSettings());
                    }
                    catch (Exception e)
                    {
                        _logger.Error("Error while showing firewall dialog: " + e.Message);
                    }
                    break;
                case "ConnectionHelpDialog":
                    try
                    {
                        var dialog = new ConnectionHelp
                        {
                            DataContext = new ConnectionHelpViewModel()
                        };
                        await new CustomDialogManager().ShowDialogAsync(dialog, new MetroDialogSettings());
                    }
                    catch (Exception e)
                    {
                        _logger.Error("Error while showing connection dialog: " + e.Message);
                    }
                    break;
                // The parameter is split on its space into page name and tab index, e.g. "Settings
                // 1" becomes page "Settings" and tab 1.
                case "Settings 0":
                case "Settings 1":
                    string[] parameters = parameter.Split(' ');
                    ChangeView(parameters[0], int.Parse(parameters[1]));
                    break;
                default:
                    // Any parameter not listed above is rejected with an exception rather than
                    // ignored.
                    throw new ArgumentException("Invalid parameter: " + parameter);
            }
        });

        #region UI variables

        /// <summary>
        /// Public backing field of IsSelectable; writing it directly skips the change notification.
        /// </summary>
        public bool _isSelectable;
        private ObservableCollection<InstructionStep> _instructionSteps = new ObservableCollection<InstructionStep>();
        private ObservableCollection<string> _applicationAreas = new ObservableCollection<string>
        {
            ApplicationAreaNames.Archaeology,
            ApplicationAreaNames.AsphaltInvestigation,
            ApplicationAreaNames.BedrockMapping,
            ApplicationAreaNames.ConcreteAndRebar,
            ApplicationAreaNames.RoadInvestigationAndMapping,
            ApplicationAreaNames.UtilityLocating
        };
        /// <summary>
        /// Stays null until Setup assigns the list of systems the user may choose from.
        /// </summary>
        private ObservableCollection<string> _antennaSystems;
        /// <summary>
        /// Selections start as empty strings so the first real value from Setup or the view passes
        /// the equality guards in the setters.
        /// </summary>
        private string _selectedAntennaSystem = "";
        private string _antennaSystemLinkText = "";
        private string _antennaSystemLink = "";
        private bool _selected;
        private string _selectedPositioning = "";
        private string _positioningLinkText = "";
        private string _positioningLink = "";
        private ObservableCollection<string> _positioningOptions = new ObservableCollection<string>
        {
            "no positioning",
            "external GNSS",
            "Total Station",
        };
        private ObservableCollection<string> _carrierSolutionOptions = new ObservableCollection<string>();
        private string _selectedCarrierSolution = "";
        private string _conductingLinkText = "";
        private string _conductingLink = "";

        public PrepareViewModel(IRdSettings rdSettings, IEventAggregator eventAggregator, IProjectPlanRepository projectPlanRepository, IPositioningDevice positioningDevice)
        {
            Name = WorkflowTabs.TabView.Prepare.ToString();
            _rdSettings = rdSettings;
            _eventAggregator = eventAggregator;
            _projectPlanRepository = projectPlanRepository;
            _positioningDevice = positioningDevice;
        }

        public bool IsSelectable
        {
            get => _isSelectable;
            set { _isSelectable = value; RaisePropertyChanged(nameof(IsSelectable)); }
        }

        public ObservableCollection<InstructionStep> InstructionSteps
        {
            get => _instructionSteps;
            set
            {
                // Null and the same instance are ignored, so the view is only notified on a real
                // replacement.
                if (_instructionSteps == value || value == null)
                    return;
                _instructionSteps = value;
                RaisePropertyChanged(nameof(InstructionSteps));
            }
        }

        /// <summary>
        /// Other view-models react to the published message by switching to the named page and tab.
        /// </summary>
        public void ChangeView(string viewName, int tabIndex)
        {
            // Publishes an event to notify other ViewModels to switch to other page
            var message = new ChangePageMessage
            {
                pageName = viewName,
                tabIndex = tabIndex
            };

            _eventAggregator.Publish(message);
        }
        #endregion

        #region Interface functions and properperties
        public string Name { get; set; }

        public bool IsEnabled { get; set; }

        /// <summary>
        /// Null until Setup runs; SelectedApplicationArea reads it with a null check but writes to
        /// it without one.
        /// </summary>
        private ProjectPlan _projectPlan;

        public ObservableCollection<string> ApplicationAreas
        {
            get => _applicationAreas;
            set
            {
                if (_applicationAreas == value || value == null)
                    return;
                _applicationAreas = value;
                RaisePropertyChanged(nameof(ApplicationAreas));
            }
        }

        public string SelectedApplicationArea
        {
            get => _projectPlan?.ApplicationArea;
            set
            {
                // Null or empty input is ignored, which is why Setup can assign a plan with no
                // area without touching the links.
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }

                // The area is written straight into the plan, which TearDown saves.
                _projectPlan.ApplicationArea = value;
                ConductingLink = areaLinks[value];
                ConductingLinkText = $"More about {value}";
                RaisePropertyChanged(nameof(SelectedApplicationArea));
            }
        }

        public string SelectedAntennaSystem
        {
            get => _selectedAntennaSystem;
            set
            {
                // An unchanged value returns early, so the instruction steps are not rebuilt for
                // the same system.
                if (_selectedAntennaSystem == value || value == null)
                {
                    return;
                }

                _selectedAntennaSystem = value;
                AntennaSystemLink = antennaSystemLinks[value];
                AntennaSystemLinkText = $"More about {value}";
                // Instruction steps are replaced with the set for the chosen system; a null set is
                // ignored by the InstructionSteps setter.
                InstructionSteps = InstructionHandler.GetAntennaSystemInstructions(value);
                RaisePropertyChanged(nameof(SelectedAntennaSystem));
            }
        }

        public string AntennaSystemLinkText
        {
            get => _antennaSystemLinkText;
            set
            {
                _antennaSystemLinkText = value;
                RaisePropertyChanged(nameof(AntennaSystemLinkText));
            }
        }

        public string AntennaSystemLink
        {
            get => _antennaSystemLink;
            set
            {
                _antennaSystemLink = value;
                RaisePropertyChanged(nameof(AntennaSystemLink));
            }
        }

        public string SelectedPositioning
        {
            get => _selectedPositioning;
            set
            {
                if (value == null)
                    return;

                // Stored with a capital first letter to match the display list, e.g. "external
                // GNSS" becomes "External GNSS".
                _selectedPositioning = UpperCaseFirstLetter(value);
                // Case-insensitive lookup; when no key matches, the default pair has a null Value,
                // e.g. for "No positioning".
                var link = positioningLinks.FirstOrDefault(item => item.Key.ToLower() == value.ToLower()).Value;

                if (link != null)
                {
                    PositioningLink = link;
                    PositioningLinkText = "More about positioning";

                } else
                {
                    // Only the text is cleared; PositioningLink keeps whatever it held before.
                    PositioningLinkText = "";
                }

                RaisePropertyChanged(nameof(SelectedPositioning));
            }
        }

        public string PositioningLinkText
        {
            get => _positioningLinkText;
            set
            {
                _positioningLinkText = value;
                RaisePropertyChanged(nameof(PositioningLinkText));
            }
        }

        public string PositioningLink
        {
            get => _positioningLink;
            set
            {
                _positioningLink = value;
                RaisePropertyChanged(nameof(PositioningLink));
            }
        }

        public ObservableCollection<string> AntennaSystems
        {
            get => _antennaSystems;
            set
            {
                if (_antennaSystems == value || value == null)
                    return;
                _antennaSystems = value;
                RaisePropertyChanged(nameof(AntennaSystems));
            }
        }

        public ObservableCollection<string> PositioningOptions
        {
            // Each read builds a new collection with the first letter capitalized, while the
            // stored list keeps the lowercase names used as map keys.
            get => new ObservableCollection<string>(
                from p in _positioningOptions
                select UpperCaseFirstLetter(p));
            set
            {
                if (_positioningOptions == value || value == null)
                    return;
                _positioningOptions = value;
                RaisePropertyChanged(nameof(PositioningOptions));
            }
        }

        public ObservableCollection<string> CarrierSolutionOptions
        {
            get => _carrierSolutionOptions;
            set
            {
                if (_carrierSolutionOptions == value || value == null)
                    return;
                _carrierSolutionOptions = value;
                RaisePropertyChanged(nameof(CarrierSolutionOptions));
            }
        }

        public string SelectedCarrierSolution
        {
            get => _selectedCarrierSolution;
            set
            {
                if(_selectedCarrierSolution == value || value == null)
                {
                    return;
                }

                _selectedCarrierSolution = value;
                RaisePropertyChanged(nameof(SelectedCarrierSolution));
            }
        }

        public bool Selected
        {
            get => _selected;
            set { _selected = value; RaisePropertyChanged(nameof(Selected)); }
        }

        public string ConductingLinkText
        {
            get => _conductingLinkText;
            set
            {
                _conductingLinkText = value;
                RaisePropertyChanged(nameof(ConductingLinkText));
            }
        }

        public string ConductingLink
        {
            get => _conductingLink;
            set
            {
                _conductingLink = value;
                RaisePropertyChanged(nameof(ConductingLink));
            }
        }

        public void Setup()
        {
            // Carrier options are loaded again on every Setup.
            CarrierSolutionOptions = CarrierService.GetCarrierSolutionsAsObservables();

            _projectPlan = _projectPlanRepository.GetOrCreatePlanForCurrentProject();
            // Assigned through the setter so the area link and its text update; an empty area in
            // the plan leaves them as they were.
            SelectedApplicationArea = _projectPlan.ApplicationArea;

            string[] preferredAntennaSystems = { "MIRA HDR", "MIRA Compact" };

            // A null ProjectSettings gives a null template, which matches neither preferred system
            // and falls into the first branch.
            string activeAntennaSystem = preferredAntennaSystems.FirstOrDefault(s => s == _rdSettings.ProjectSettings?.OriginTemplate);
            if (activeAntennaSystem == null)
            {
                // current project wasn't created with any of the preferred antenna systems, only show those.
                AntennaSystems = new ObservableCollection<string>(preferredAntennaSystems);
            }
            else
            {
                // only show the current systems since you can't change it for this project
                AntennaSystems = new ObservableCollection<string> { activeAntennaSystem };
                // Selecting here also loads the link and instruction steps for the fixed system.
                SelectedAntennaSystem = activeAntennaSystem;
            }

            if (_rdSettings.ProjectSettings != null)
            {
                // Reverse lookup from enum to display name; if the method is not in the map, Key
                // is null and SelectedPositioning ignores it.
                var typeName = _positionTypeNameMapping.FirstOrDefault(
                    item => item.Value.Equals(_rdSettings.ProjectSettings.PositioningMethod)).Key;
                SelectedPositioning = typeName;
                SelectedCarrierSolution = _rdSettings.ProjectSettings.CarrierSolutionName;
            }
        }

        public void TearDown()
        {
            // The plan is saved on every TearDown, whether or not the settings below changed.
            _projectPlanRepository.SaveForCurrentProject(_projectPlan);

            bool changed = false;

            // Maps the displayed name back to its enum in lower case, e.g. "Total Station" becomes
            // "total station" and then TotalStation; First requires SelectedPositioning to match
            // one of the keys.
            var selectedPositionType = _positionTypeNameMapping.First(
                item => item.Key.ToLower() == SelectedPositioning.ToLower()).Value;
            if (selectedPositionType != _rdSettings.ProjectSettings.PositioningMethod)
            {
                // A connected device is disconnected when the method changes; the disconnect task
                // is not awaited.
                if (_positioningDevice.IsConnected())
                {
                    _positioningDevice.DisconnectAsync();
                }
                _rdSettings.ProjectSettings.PositioningMethod = selectedPositionType;
                changed = true;
            }

            if(SelectedCarrierSolution != _rdSettings.ProjectSettings.CarrierSolutionName)
            {
                // The chosen carrier's direction, GPS offsets and name are copied into the project
                // settings together.
                var carrierSolution = CarrierService.SelectCarrier(SelectedCarrierSolution);
                _rdSettings.ProjectSettings.MeasurementDirection = carrierSolution.measurementDirection;
                _rdSettings.ProjectSettings.GpsYOffset = carrierSolution.GpsYOffset;
                _rdSettings.ProjectSettings.GpsXOffset = carrierSolution.GpsXOffset;
                _rdSettings.ProjectSettings.CarrierSolutionName = carrierSolution.name;
                changed = true;
            }

            // Settings are written once at most, even when both positioning and carrier changed.
            if (changed)
            {
                _rdSettings.SaveSettings();
            }
        }

        /// <summary>
        /// Capitalizes only the first character, e.g. "no positioning" becomes "No positioning";
        /// the input must be non-null and non-empty for Substring to succeed.
        /// </summary>
        static string UpperCaseFirstLetter(String p)
        {
            return p.Substring(0, 1).ToUpper() + p.Substring(1);
        }
        #endregion
    }
}
