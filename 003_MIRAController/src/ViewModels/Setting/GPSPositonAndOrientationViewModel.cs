/*
 * Backs the settings page where the positioning source, serial port, baud rate, map projection,
 * fix level and carrier layout are chosen, and keeps a positioning device connected in the
 * background. A worker started in the constructor calls GpsConnectionActionDel again and again,
 * and that method connects the device only when the page is enabled, the project is set up and no
 * connect is already in progress. Changing the port, baud rate, positioning type or projection
 * disconnects the device, so a later worker call reconnects with the new values. Setup must run
 * before the page is used, because it fills the lists, loads the carrier image and subscribes the
 * throttled projection search; TearDown disposes that subscription and saves the page back into
 * the project settings. Carrier choice, GPS offsets and measurement direction feed one another
 * through CarrierService, and each change redraws the GPS marker over the carrier image, clamped
 * to the image bounds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DotSpatial.Projections;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MIRAController.Messages;
using MIRAController.Models;
using static MIRAController.Models.DisplayOptions;
using MIRAController.Models.Enums;
using MIRAController.Models.Settings;
using MIRAController.Services;
using MIRAController.Utils;
using MIRAController.ViewModels.Utils;
using NLog;
using Geometry = System.Windows.Media.Geometry;

namespace MIRAController.ViewModels.Setting
{
    public class GPSPositonAndOrientationViewModel : ViewModelBase, IPageViewModel
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private IRdSettings _rdSettings;
        private IPositioningDevice _positioningDevice;
        private IMiraTimeLockService _miraTimeLockService;

        /// <summary>
        /// Resolved from the IoC container when the object is built, not passed in, so the
        /// container must already hold an IMiraConnector at that moment.
        /// </summary>
        private IMiraConnector _miraConnector = SimpleIoc.Default.GetInstance<MIRAController.Services.IMiraConnector>();
        /// <summary>
        /// Receives every SearchTerm value. Setup subscribes to it with a 250 ms throttle, so only
        /// the last term typed within that window filters the projection list.
        /// </summary>
        private readonly ISubject<string> _searchSubject = new Subject<string>();

        #region temporary
        /// <summary>
        /// Holds the search subscription created in Setup; TearDown disposes it.
        /// </summary>
        private IDisposable _searcher;
        /// <summary>
        /// Set while GpsConnectionActionDel awaits the disconnect and connect, so worker calls that
        /// arrive meanwhile skip the attempt. The catch block also clears it, so a failed attempt
        /// does not block later ones.
        /// </summary>
        private bool _connecting = false;
        #endregion

        #region line memeber
        public bool Selected { get; set; } = false;
        /// <summary>
        /// Always reports true, and assigned values are ignored.
        /// </summary>
        public bool IsSelectable
        {
            get => true;
            set { }
        }
        #endregion

        #region ActiveComPort
        /// <summary>
        /// Port shown as in use. It holds "Searching..." during a connect and the port reported by
        /// the device afterwards.
        /// </summary>
        private string _activeComPort = "";

        public string ActiveComPort
        {
            get => _activeComPort;
            set
            {
                _activeComPort = value;
                RaisePropertyChanged(nameof(ActiveComPort));
            }
        }
        #endregion

        #region ActiveBaudRate
        private string _activeBaudRate = "";

        public string ActiveBaudRate
        {
            // A stored "0" is shown as an empty string, so a zero baud rate read back from the
            // device displays nothing.
            get => _activeBaudRate == "0" ? "" : _activeBaudRate;
            set
            {
                _activeBaudRate = value;
                RaisePropertyChanged(nameof(ActiveBaudRate));
            }
        }
        #endregion

        #region ms links
        /// <summary>
        /// Backing field for MeasurementDirection. The CarrierSolution setter writes it directly,
        /// bypassing the property's side effects.
        /// </summary>
        private MeasurementDirection _measurementDirection;
        #endregion

        /// <summary>
        /// Only the settings are injected; the positioning device is looked up in the container.
        /// The marker starts as the circle-and-crosshair symbol, which BoundGPSMarkerInsideViewBox
        /// also restores.
        /// </summary>
        public GPSPositonAndOrientationViewModel(IRdSettings rdSettings)
        {
            _rdSettings = rdSettings;

            _projections = new List<Tuple<string, int, string>>();
            _positioningDevice = SimpleIoc.Default.GetInstance<IPositioningDevice>();

            MarkerData = Geometry.Parse("M 7.5 0 A 7.5 7.5 0 1 1 0 7.5 A 7.5 7.5 0 1 1 7.5 15 A 7.5 7.5 0 1 1 15 7.5 A 7.5 7.5 0 1 1 7.5 0 M 1.875 7.5 H 13.125 M 7.5 1.875 V 13.125");

            /* Kick of a worker that will trigger this to run often and spawn up a gps service. */
            new Worker(GpsConnectionActionDel, 250).Run();
            // A project change toggles IsEnabled, which is one of the gates GpsConnectionActionDel
            // checks before connecting.
            Messenger.Default.Register<ProjectChangedNotification>(this,
                notification =>
                {
                    IsEnabled = notification.IsProjectSetup;
                });
            // On connection the time lock antenna is read again. This uses the system variant last
            // stored, so it only queries the unit when that variant is Rev2.
            Messenger.Default.Register<MiraConnectedNotification>(this,
                async (notification) =>
                {
                    MiraConnected = notification.IsConnected;
                    if (MiraConnected)
                    {
                        await UpdateGNSSTimeLockAntenna();
                    }
                });
            // The status is taken from the broadcast as is, and the setter raises a change every
            // time, even for an equal value.
            Messenger.Default.Register<MiraTimeLockMessage>(this,
                (notification) =>
                {
                    MiraTimeLockStatus = notification.TimeLockStatus;
                });
            
        }
        
        /// <summary>
        /// Called repeatedly by the worker. Because it is async void, it must catch everything
        /// itself, so all steps sit in one try block that logs the error and clears _connecting. A
        /// missing device or missing settings are resolved again from the container and logged
        /// before use.
        /// </summary>
        private async void GpsConnectionActionDel()
        {
            try
            {
                if(_positioningDevice==null)
                {
                    _positioningDevice = SimpleIoc.Default.GetInstance<IPositioningDevice>();
                    _logger.Error("Positioning device was null");
                }
                if(_rdSettings==null)
                {
                    _rdSettings = SimpleIoc.Default.GetInstance<IRdSettings>();
                    _logger.Error("Rd settings was null");
                }
            
                /* Run this as often as possible, but only if GPS is not already running */
                if (IsEnabled &&
                    !_positioningDevice.IsConnected() &&
                    _rdSettings.IsSetup &&
                    !_connecting)
                {
                    // The first qualifying run picks the projection: the one whose name matches
                    // the saved TotalStationProjection, or else the first available. First throws
                    // on an empty list, and that exception lands in the catch block. Assigning
                    // Projection also disconnects the device and broadcasts the settings.
                    if (Projection == null)
                    {
                        Projections = new List<Tuple<string, int, string>>();
                        Projection = _rdSettings.Projections.FirstOrDefault(
                                         x => x.Item1 == _rdSettings.ProjectSettings.TotalStationProjection) ??
                                     _rdSettings.Projections.First();
                    }

                    // With NoPositioning no connect is attempted and _connecting stays false, so
                    // the check repeats on every worker call.
                    if (_rdSettings.ProjectSettings.PositioningMethod != PositioningTypes.NoPositioning)
                    {
                        _connecting = true;

                        /* Start a gps service */
                        await _positioningDevice.DisconnectAsync();

                        // Placeholders are shown while the device searches. SelectedComPort and
                        // SelectedBaudRate may still be "Auto" from Setup, and the real values are
                        // read back once ConnectAsync returns.
                        ActiveComPort = "Searching...";
                        ActiveBaudRate = "Searching...";

                        // A null positioning method falls back to RtkGps. The projection is passed
                        // as the DotSpatial projection for the EPSG code held in Item2.
                        await _positioningDevice.ConnectAsync(SelectedComPort, SelectedBaudRate,
                            _rdSettings.ProjectSettings.PositioningMethod ?? PositioningTypes.RtkGps,
                            ProjectionInfo.FromEpsgCode(_projection.Item2));

                        /* Update infomation about connected device */
                        ActiveComPort = _positioningDevice.GetConnectedComPort();
                        ActiveBaudRate = _positioningDevice.GetComPortBaudRate().ToString();

                        _connecting = false;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e,"Positioning device failure: " + e.Message);
                _connecting = false;
            }
        }

        /// <summary>
        /// Called when leaving the page. It stops the projection search and saves the page's values
        /// through UpdateProjectSettings.
        /// </summary>
        public void TearDown()
        {
            _searcher?.Dispose();

            UpdateProjectSettings();
        }

        /// <summary>
        /// Copies the page state into ProjectSettings and saves it. It logs an error and returns
        /// without saving anything when there are no project settings or CarrierService has no
        /// selected carrier.
        /// </summary>
        private void UpdateProjectSettings()
        {
            if (_rdSettings.ProjectSettings == null)
            {
                _logger.Error("Failed to update project settings! ProjectSettings is null");
                return;
            }

            var solution = CarrierService.SelectedCarrier;

            if (solution == null)
            {
                _logger.Error("Failed to update project settings! current solution is null");
                return;
            }

            /* Measurement direction */
            _rdSettings.ProjectSettings.MeasurementDirection = solution.measurementDirection;

            /* Projection */
            if (Projection != null && Projection.Item1 != null)
            {
                _rdSettings.ProjectSettings.TotalStationProjection = Projection.Item1;
            }
            else
            {
                // Without a chosen projection, the name of the first available projection is
                // saved, or an empty string when there are none.
                _rdSettings.ProjectSettings.TotalStationProjection =
                    _rdSettings.Projections?.FirstOrDefault()?.Item1 ?? "";
            }

            /* Measurement device */
            _rdSettings.ProjectSettings.CarrierSolutionName = solution.name;

            // Offsets are saved from the fields, which hold meters, and not from the
            // unit-converted properties.
            _rdSettings.ProjectSettings.GpsYOffset = _gpsYOffset;
            _rdSettings.ProjectSettings.GpsXOffset = _gpsXOffset;
            _rdSettings.ProjectSettings.ComPort = SelectedComPort;
            _rdSettings.ProjectSettings.BaudRate = SelectedBaudRate;

            _rdSettings.SaveSettings();
        }

        /// <summary>
        /// Fills the page from ProjectSettings. Several lines dereference ProjectSettings directly,
        /// so it must not be null here.
        /// </summary>
        public void Setup()
        {
            // Fix quality choices, in this order. If the saved FixQuality is not among them,
            // FirstOrDefault yields 0, and FixLevel keeps its 0 because the setter ignores an
            // unchanged value.
            FixLevels = new ObservableCollection<int>() {4, 5, 1};
            FixLevel = FixLevels.FirstOrDefault(x => x == _rdSettings.ProjectSettings.FixQuality);

            // Port names are de-duplicated and "Auto" is put first. A saved port that is no longer
            // present falls back to "Auto". Setting SelectedComPort writes the port to the
            // settings and disconnects the device.
            ComPorts = new ObservableCollection<string>(SerialPort.GetPortNames().Distinct().Prepend("Auto"));
            SelectedComPort = ComPorts.FirstOrDefault(x => x.Equals(_rdSettings.ProjectSettings?.ComPort)) ??
                              ComPorts.First();

            // Rates are sorted by their own values, then turned into strings, with "Auto" put
            // first. The saved rate string must match one of them exactly, or "Auto" is selected.
            BaudRates = new ObservableCollection<string>(Constants.BaudRates.OrderBy(x => x).Select(x => x.ToString())
                .Prepend("Auto"));
            SelectedBaudRate = BaudRates.FirstOrDefault(x => x.Equals(_rdSettings.ProjectSettings?.BaudRate)) ??
                               BaudRates.First();
            _miraTimeLockService = SimpleIoc.Default.GetInstance<IMiraTimeLockService>();

            // The image is loaded first because LoadGpsSettings ends by setting CarrierSolution.
            // That setter places the marker using the origin, bounds and DPI that
            // LoadCarrierImageSettings stores.
            LoadCarrierImageSettings();
            LoadGpsSettings();

            // Queued on the UI dispatcher. The variant is awaited first because
            // UpdateGNSSTimeLockAntenna only queries the antenna when the variant is Rev2.
            Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                await UpdateSystemVariant();
                await UpdateGNSSTimeLockAntenna();
            });
            
            // Maps the saved enum to its display string, and an unset method also shows "GNSS".
            // Assigning PositioningType writes the enum back and disconnects the device, unless
            // the string is unchanged.
            switch (_rdSettings.ProjectSettings.PositioningMethod)
            {
                case PositioningTypes.RtkGps:
                    PositioningType = "GNSS";
                    break;
                case PositioningTypes.TotalStation:
                    PositioningType = "Total station";
                    break;
                case PositioningTypes.NoPositioning:
                    PositioningType = "No positioning";
                    break;
                default:
                    PositioningType = "GNSS";
                    break;
            }

            // A search needs at least two characters. Shorter terms clear the list, including the
            // empty term set after a projection is chosen. Matching is a case-insensitive
            // substring test on the name in Item1, so "utm" matches any name containing "UTM".
            _searcher = _searchSubject.Throttle(TimeSpan.FromMilliseconds(250)).Subscribe(searchTerm =>
            {
                if (searchTerm.Length > 1)
                {
                    var matchingProjections = _rdSettings.Projections.Where(line => line.Item1.ToUpper().Contains(searchTerm.ToUpper()))
                        .ToList();
                    Projections = matchingProjections.ToList();
                }
                else
                {
                    Projections = new List<Tuple<string, int, string>>();
                }
            });
        }

        /// <summary>
        /// Shows which antenna the unit uses for time lock. With no antenna connected the choice is
        /// cleared, and any variant other than Rev2 leaves SelectedGPS unchanged. An integer that
        /// is not a TimeLockAntenna value is shown as None.
        /// </summary>
        private async Task UpdateGNSSTimeLockAntenna()
        {
            if (!_miraConnector.IsAntennaConnected())
            {
                SelectedGPS = "";
                return;
            }

            if (!_miraSystemVariant.Equals(MiraSystemVariant.Rev2))
            {
                return;
            }

            int gnssAntenna = await _miraConnector.GetGpsAntennaForTimeLock();
            if (Enum.IsDefined(typeof(TimeLockAntenna), gnssAntenna))
            {
                SelectedGPS = ((TimeLockAntenna) gnssAntenna).ToString();
            }
            else
            {
                SelectedGPS = TimeLockAntenna.None.ToString();
            }
        }

        /// <summary>
        /// Stores Invalid when no antenna is connected, and otherwise the variant reported by the
        /// unit.
        /// </summary>
        private async Task UpdateSystemVariant()
        {
            if (!_miraConnector.IsAntennaConnected())
            {
                MiraSystemVariant = MiraSystemVariant.Invalid;
                return;
            }

            MiraSystemVariant = await _miraConnector.GetMiraSystemVariantAsync();
        }

        /// <summary>
        /// Loads the carrier picture to read its size and DPI, then derives the view geometry from
        /// them. The view binds to the relative CarrierImageSource, and the pack URI is used only
        /// here to measure the image. An IOException while loading switches to the default carrier
        /// image.
        /// </summary>
        private void LoadCarrierImageSettings()
        {
            CarrierImageSource = "../../Resources/Images/" + _rdSettings.ProjectSettings.CarrierImageSettings.FileName;

            Uri imagePath = new Uri("pack://application:,,,/Resources/Images/" + _rdSettings.ProjectSettings.CarrierImageSettings.FileName,
                UriKind.Absolute);

            BitmapImage bitmapImage;
            try
            {
                bitmapImage = new BitmapImage(imagePath);
            }
            catch (IOException e)
            {
                bitmapImage = new BitmapImage(new Uri(
                    Path.Combine("pack://application:,,,/Resources/Images/", "carrier_image_default.png"),
                    UriKind.Absolute));
            }

            // The settings object is changed in place. The DPI and bounds written here are read
            // later by UpdateGpsMarkerPosition and BoundGPSMarkerInsideViewBox.
            var carrierImageSettings = _rdSettings.ProjectSettings.CarrierImageSettings;
            CarrierImageScale = carrierImageSettings.Scale;
            carrierImageSettings.ImageDpiY = bitmapImage.DpiY;
            carrierImageSettings.ImageDpiX = bitmapImage.DpiX;

            // Each bound is the image size times the scale times 0.75. For example, a width of 400
            // at scale 0.5 gives 400 × 0.5 × 0.75 = 150.
            carrierImageSettings.ImageBoundX = bitmapImage.Width * CarrierImageScale * 0.75;
            carrierImageSettings.ImageBoundY = bitmapImage.Height * CarrierImageScale * 0.75;

            // The GPS origin is the configured pixel offset from the image centre, converted to
            // device-independent units at the image's own DPI and then scaled like the image.
            GPSOriginX = PixelsToDips(carrierImageSettings.GPSPosFromCenterX, bitmapImage.DpiX) * CarrierImageScale;
            GPSOriginY = PixelsToDips(carrierImageSettings.GPSPosFromCenterY, bitmapImage.DpiY) * CarrierImageScale;
        }

        /// <summary>
        /// WPF lays out in units of 1/96 inch, so pixels are multiplied by 96 / dpi. For example,
        /// 200 pixels at 192 dpi give 100, and at 96 dpi they stay the same. A dpi of 0 gives an
        /// infinite scale.
        /// </summary>
        private double PixelsToDips(double pixels, double dpi)
        {
            var scale = 96d / dpi;
            return pixels * scale;
        }

        /// <summary>
        /// Restores the project's carrier choice. The saved name is captured before the list is
        /// loaded and written back afterwards, so the project keeps the name it had.
        /// </summary>
        private void LoadGpsSettings()
        {
            var selectedCarrierSavedInProject = _rdSettings.ProjectSettings.CarrierSolutionName;
            CarrierSolutions = CarrierService.GetCarrierSolutionsAsObservables();
            _rdSettings.ProjectSettings.CarrierSolutionName = selectedCarrierSavedInProject;
            CarrierService.SelectCarrier(selectedCarrierSavedInProject);

            var solution = CarrierService.SelectedCarrier;

            // For a custom carrier, the project's own direction and offsets are copied into the
            // solution first, so the CarrierSolution setter below reads them back from it.
            if (solution.type.Equals(CarrierService.CarrierType.Custom))
            {
                solution.measurementDirection = _rdSettings.ProjectSettings.MeasurementDirection;
                solution.GpsXOffset = _rdSettings.ProjectSettings.GpsXOffset;
                solution.GpsYOffset = _rdSettings.ProjectSettings.GpsYOffset;

                CarrierService.SelectedCarrier.measurementDirection = _rdSettings.ProjectSettings.MeasurementDirection;
            }

            // Triggers the CarrierSolution setter, which copies the solution's offsets and
            // direction into this view model and places the marker.
            CarrierSolution = _rdSettings.ProjectSettings.CarrierSolutionName;
        }

        /// <summary>
        /// Changing the direction edits the custom solution, then reselects whichever carrier type
        /// CarrierService reports for it. That reselection runs the CarrierSolution setter, which
        /// overwrites _measurementDirection from the chosen solution, so the new value is assigned
        /// last and wins. With no positioning the marker is hidden afterwards, because the
        /// reselection redraws it.
        /// </summary>
        public MeasurementDirection MeasurementDirection
        {
            get => _measurementDirection;
            set
            {
                if (_measurementDirection == value) return;

                UpdateCustomCarrier(direction: value);
                CarrierService.CarrierType customType = CarrierService.GetCarrierTypeIfMatchingSolution(
                    (CarrierService.GetSolution(CarrierService.CarrierType.Custom)));
                SelectedCarrier(customType);

                if (PositioningType.Equals("No positioning"))
                {
                    MarkerData = Geometry.Parse("");
                    GPSOutsideViewVisibility = Visibility.Hidden;
                }

                _measurementDirection = value;
                RaisePropertyChanged(nameof(MeasurementDirection));
            }
        }

        /// <summary>
        /// Recomputes the forward flag from the direction and the project settings. It writes the
        /// backing field directly, so the MeasurementDirectionForward setter, which would set
        /// MeasurementDirection again, does not run.
        /// </summary>
        private void UpdateDirectionView()
        {
            bool newValue = DirectionCalculator.IsTxMovingForward(_measurementDirection, _rdSettings.ProjectSettings);
            if (newValue != _measurementDirectionForward)
            {
                _measurementDirectionForward = newValue;
                RaisePropertyChanged(nameof(MeasurementDirectionForward));
            }
        }

        /// <summary>
        /// Copies the given values into the custom solution, using the current fields for any left
        /// null, then moves the marker to the solution's offsets.
        /// </summary>
        private void UpdateCustomCarrier(MeasurementDirection? direction = null, float? gpsXOffset = null,
            float? gpsYOffset = null)
        {
            var solution = CarrierService.GetSolution(CarrierService.CarrierType.Custom);
            solution.measurementDirection = direction == null ? _measurementDirection : (MeasurementDirection) direction;
            solution.GpsYOffset = gpsYOffset == null ? _gpsYOffset : (float) gpsYOffset;
            solution.GpsXOffset = gpsXOffset == null ? _gpsXOffset : (float) gpsXOffset;
            UpdateGpsMarkerPosition(solution.GpsXOffset, solution.GpsYOffset);
        }

        private string _selectedGPS;
        public string SelectedGPS
        {
            get => _selectedGPS;
            set
            {
                _selectedGPS = value;
                RaisePropertyChanged(nameof(SelectedGPS));
            }
        }

        /// <summary>
        /// Selects a carrier by type and routes its name through CarrierSolution, so all dependent
        /// fields and the marker update.
        /// </summary>
        private CarrierService.CarrierSolution SelectedCarrier(CarrierService.CarrierType type)
        {
            var solution = CarrierService.SelectCarrier(type);
            CarrierSolution = solution.name;
            return solution;
        }

        private void UpdateGpsMarkerPosition()
        {
            UpdateGpsMarkerPosition(GpsXOffset, GpsYOffset);
        }

        /// <summary>
        /// Turns offsets into an image position. Each offset is multiplied by PixelsPerMeter and
        /// signed by the negated integer value of that axis's direction, then scaled and converted
        /// to device-independent units. For example, an X offset of 0.5 at 100 pixels per meter
        /// with a direction value of 1 gives -50 pixels before scaling. The result is then clamped
        /// to the image.
        /// </summary>
        private void UpdateGpsMarkerPosition(float gpsOffsetX, float gpsOffsetY)
        {
            var carrierImageSettings = _rdSettings.ProjectSettings.CarrierImageSettings;
            int pixelsPerMeter = carrierImageSettings.PixelsPerMeter;
            float right = -(int) carrierImageSettings.GpsXDirection * gpsOffsetX * pixelsPerMeter;
            float down = -(int) carrierImageSettings.GpsYDirection * gpsOffsetY * pixelsPerMeter;

            GPSMarkerLeft = PixelsToDips(carrierImageSettings.Scale * right, carrierImageSettings.ImageDpiX);
            GPSMarkerTop = PixelsToDips(carrierImageSettings.Scale * down, carrierImageSettings.ImageDpiY);
            BoundGPSMarkerInsideViewBox();
        }

        /// <summary>
        /// Clamps the marker to the carrier image bounds. An axis at or beyond its bound is pinned
        /// to the edge and the marker becomes an arrow pointing that way; otherwise the round
        /// marker is restored. The Y check runs after the X check, so when both axes are out the
        /// vertical arrow is shown.
        /// </summary>
        private void BoundGPSMarkerInsideViewBox()
        {
            var carrierImageSettings = _rdSettings.ProjectSettings.CarrierImageSettings;
            bool outsideViewBox = false;

            // GPSMarkerLeft stores the negation of what it is given, so the value read here is
            // already negated. For example, after setting 100 with GPSOriginX 10 it reads -100,
            // which gives -90 here.
            double gpsXPosOnBoundryAxis = GPSMarkerLeft + GPSOriginX;
            if (IsOutsideBoundry(gpsXPosOnBoundryAxis, carrierImageSettings.ImageBoundX))
            {
                // With a bound of 60, -90 is outside, so 60 + 10 = 70 is assigned and stored as
                // -70. That equals sign(x) × bound − origin, the same form as the Y clamp below.
                GPSMarkerLeft = Math.Sign(-gpsXPosOnBoundryAxis) * carrierImageSettings.ImageBoundX + GPSOriginX;

                outsideViewBox = true;

                if (Math.Sign(gpsXPosOnBoundryAxis).Equals(-1))
                {
                    MarkerData = Geometry.Parse("M 0,5 L 10,0 L 10,10 Z"); //left arrow
                }
                else
                {
                    MarkerData = Geometry.Parse("M 0,0 L 10,5 L 0,10 Z"); //right arrow
                }
            }

            double gpsYPosOnBoundryAxis = GPSMarkerTop + GPSOriginY;
            if (IsOutsideBoundry(gpsYPosOnBoundryAxis, carrierImageSettings.ImageBoundY))
            {
                // For example, GPSMarkerTop 80 with GPSOriginY 10 and a bound of 60 gives 90,
                // which is outside, so the top is set to 60 − 10 = 50.
                GPSMarkerTop = Math.Sign(gpsYPosOnBoundryAxis) * carrierImageSettings.ImageBoundY - GPSOriginY;

                outsideViewBox = true;

                if (Math.Sign(gpsYPosOnBoundryAxis).Equals(-1))
                {
                    MarkerData = Geometry.Parse("M 5,0 L 10,10 L 0,10 Z"); //up arrow
                }
                else
                {
                    MarkerData = Geometry.Parse("M 5,10 L 0,0 L 10,0 Z"); //down arrow
                }
            }

            if (outsideViewBox)
            {
                GPSOutsideViewVisibility = Visibility.Visible;
            }
            else
            {
                GPSOutsideViewVisibility = Visibility.Hidden;
                //Make sure to have the gps symbol back inside gps box if its moved back inside the viewport
                MarkerData = Geometry.Parse(
                    "M 7.5 0 A 7.5 7.5 0 1 1 0 7.5 A 7.5 7.5 0 1 1 7.5 15 A 7.5 7.5 0 1 1 15 7.5 A 7.5 7.5 0 1 1 7.5 0 M 1.875 7.5 H 13.125 M 7.5 1.875 V 13.125");
            }
        }

        /// <summary>
        /// A position exactly at the bound counts as outside, for example 60 with a bound of 60.
        /// </summary>
        private bool IsOutsideBoundry(double positionOnBoundryAxis, double boundry)
        {
            return Math.Abs(positionOnBoundryAxis) >= boundry;
        }

        private bool _measurementDirectionForward;
        /// <summary>
        /// Maps the flag to a direction and runs it through DirectionCalculator, storing Forward
        /// when that reports forward movement. The MeasurementDirection setter then updates the
        /// custom carrier.
        /// </summary>
        public bool MeasurementDirectionForward
        {
            get => _measurementDirectionForward;
            set
            {
                if (value == _measurementDirectionForward) return;
                _measurementDirectionForward = value;
                MeasurementDirection = DirectionCalculator.IsTxMovingForward(
                    value ? MeasurementDirection.Forward : MeasurementDirection.Reversed, _rdSettings.ProjectSettings)
                    ? MeasurementDirection.Forward
                    : MeasurementDirection.Reversed;
                RaisePropertyChanged(nameof(MeasurementDirectionForward));
            }
        }

        private string _positioningType;

        /// <summary>
        /// Setting the display string stores the matching enum in ProjectSettings and disconnects
        /// the device, so the worker reconnects with the new method. GNSS and Total station re-run
        /// the marker clamp, which also restores the symbol. No positioning clears the marker, and
        /// any other string saves RtkGps.
        /// </summary>
        public string PositioningType
        {
            get => _positioningType;
            set
            {
                if (value == null || value == _positioningType) return;
                _positioningType = value;

                switch (_positioningType)
                {
                    case "GNSS":
                        _rdSettings.ProjectSettings.PositioningMethod = PositioningTypes.RtkGps;
                        BoundGPSMarkerInsideViewBox();
                        break;
                    case "Total station":
                        _rdSettings.ProjectSettings.PositioningMethod = PositioningTypes.TotalStation;
                        BoundGPSMarkerInsideViewBox();
                        break;
                    case "No positioning":
                        _rdSettings.ProjectSettings.PositioningMethod = PositioningTypes.NoPositioning;
                        MarkerData = Geometry.Parse("");
                        GPSOutsideViewVisibility = Visibility.Hidden;
                        break;
                    default:
                        _rdSettings.ProjectSettings.PositioningMethod = PositioningTypes.RtkGps;
                        break;
                }
                
                // The disconnect task is started but not awaited, so the change is raised without
                // waiting for it.
                _positioningDevice.DisconnectAsync();
                

                RaisePropertyChanged(nameof(PositioningType));
            }
        }

        private string _selectedBaudRate;

        /// <summary>
        /// Writes the rate to ProjectSettings at once and drops the connection, so the next worker
        /// run connects with the new rate. "Auto" is passed to ConnectAsync as is.
        /// </summary>
        public string SelectedBaudRate
        {
            get => _selectedBaudRate;
            set
            {
                if (_selectedBaudRate == value) return;
                _selectedBaudRate = value;
                _rdSettings.ProjectSettings.BaudRate = value;

                _positioningDevice.DisconnectAsync();

                RaisePropertyChanged(nameof(SelectedBaudRate));
            }
        }

        private ObservableCollection<string> _baudRates;

        public ObservableCollection<string> BaudRates
        {
            get => _baudRates;
            set
            {
                _baudRates = value;
                RaisePropertyChanged(nameof(BaudRates));
            }
        }

        private string _selectedComPort;

        /// <summary>
        /// Same as SelectedBaudRate, for the port: saved at once, then the device is disconnected.
        /// </summary>
        public string SelectedComPort
        {
            get => _selectedComPort;
            set
            {
                if (_selectedComPort == value) return;
                _selectedComPort = value;
                _rdSettings.ProjectSettings.ComPort = value;

                _positioningDevice.DisconnectAsync();

                RaisePropertyChanged(nameof(SelectedComPort));
            }
        }

        private ObservableCollection<string> _comPorts;

        public ObservableCollection<string> ComPorts
        {
            get => _comPorts;
            set
            {
                _comPorts = value;
                RaisePropertyChanged(nameof(ComPorts));
            }
        }

        private bool _miraConnected;

        /// <summary>
        /// Private, and raises no change notification. Only the MiraConnectedNotification handler
        /// sets it.
        /// </summary>
        bool MiraConnected
        {
            get => _miraConnected;
            set => _miraConnected = value;
        }

        /// <summary>
        /// Rev1 until UpdateSystemVariant stores the value read from the unit.
        /// </summary>
        private MiraSystemVariant _miraSystemVariant = MiraSystemVariant.Rev1;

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

        private GpsTimeLockStatus _miraTimeLockStatus;

        public GpsTimeLockStatus MiraTimeLockStatus
        {
            get => _miraTimeLockStatus;
            set
            {
                _miraTimeLockStatus = value;
                RaisePropertyChanged(nameof(MiraTimeLockStatus));
            }
        }

        private ObservableCollection<string> _carrierSolutions;

        public ObservableCollection<string> CarrierSolutions
        {
            get => _carrierSolutions;
            set
            {
                _carrierSolutions = value;
                RaisePropertyChanged(nameof(CarrierSolutions));
            }
        }

        private bool _isEnabled = true;

        /// <summary>
        /// Gates background connecting. It starts true and then follows ProjectChangedNotification.
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                RaisePropertyChanged(nameof(IsEnabled));
            }
        }

        private string _carrierSolution;

        /// <summary>
        /// Selecting by name copies the carrier's offsets and direction straight into the backing
        /// fields, bypassing their setters. It then saves the name, redraws the marker and the
        /// forward flag, and announces the changed values.
        /// </summary>
        public string CarrierSolution
        {
            get => _carrierSolution;
            set
            {
                _carrierSolution = value;
                var solution = CarrierService.SelectCarrier(value);
                _gpsYOffset = solution.GpsYOffset;
                _gpsXOffset = solution.GpsXOffset;
                _measurementDirection = solution.measurementDirection;

                _rdSettings.ProjectSettings.CarrierSolutionName = solution.name;

                UpdateGpsMarkerPosition();
                UpdateDirectionView();

                RaisePropertyChanged(nameof(MeasurementDirection));
                RaisePropertyChanged(nameof(GpsYOffset));
                RaisePropertyChanged(nameof(GpsXOffset));
                RaisePropertyChanged(nameof(CarrierSolution));
            }
        }

        private MeasurementUnits _displayUnit;

        /// <summary>
        /// Stored and announced only; the offset conversions read the unit from application
        /// settings instead.
        /// </summary>
        public MeasurementUnits DisplayUnit
        {
            get => _displayUnit;
            set
            {
                _displayUnit = value;
                RaisePropertyChanged(nameof(DisplayUnit));
            }
        }

        private float _gpsXOffset;

        /// <summary>
        /// Shown in the unit from application settings but stored in meters. The setter converts
        /// only when the value differs from the shown one by at least 0.0001, so re-entering the
        /// shown value keeps the stored meters. It always updates the custom carrier and reselects
        /// the matching carrier type.
        /// </summary>
        public float GpsXOffset
        {
            get => (float) UnitsConverter.ConvertBetweenUnits(MeasurementUnits.Meters,
                DisplayOptions.StringToMeasurementUnit(Properties.Settings.Default.MeasurementUnits), _gpsXOffset);
            set
            {
                if (Math.Abs(GpsXOffset - value) >= 0.0001)
                    _gpsXOffset = (float) UnitsConverter.ConvertBetweenUnits(
                        DisplayOptions.StringToMeasurementUnit(Properties.Settings.Default.MeasurementUnits),
                        MeasurementUnits.Meters, value);
                UpdateCustomCarrier(gpsXOffset: _gpsXOffset);
                CarrierService.CarrierType customType =
                    CarrierService.GetCarrierTypeIfMatchingSolution(
                        (CarrierService.GetSolution(CarrierService.CarrierType.Custom)));
                SelectedCarrier(customType);

                RaisePropertyChanged(nameof(GpsXOffset));
            }
        }

        private float _gpsYOffset;

        /// <summary>
        /// Same conversion and reselection as GpsXOffset, for the Y axis.
        /// </summary>
        public float GpsYOffset
        {
            get => (float) UnitsConverter.ConvertBetweenUnits(MeasurementUnits.Meters,
                DisplayOptions.StringToMeasurementUnit(Properties.Settings.Default.MeasurementUnits), _gpsYOffset);
            set
            {
                if (Math.Abs(GpsYOffset - value) >= 0.0001)
                    _gpsYOffset = (float) UnitsConverter.ConvertBetweenUnits(
                        DisplayOptions.StringToMeasurementUnit(Properties.Settings.Default.MeasurementUnits),
                        MeasurementUnits.Meters, value);
                UpdateCustomCarrier(gpsYOffset: _gpsYOffset);
                CarrierService.CarrierType customType =
                    CarrierService.GetCarrierTypeIfMatchingSolution(
                        (CarrierService.GetSolution(CarrierService.CarrierType.Custom)));
                SelectedCarrier(customType);

                RaisePropertyChanged(nameof(GpsYOffset));
            }
        }

        private ObservableCollection<int> _fixLevels;

        public ObservableCollection<int> FixLevels
        {
            get => _fixLevels;
            set
            {
                _fixLevels = value;
                RaisePropertyChanged(nameof(FixLevels));
            }
        }

        private string _CarrierImageSource;

        public string CarrierImageSource
        {
            get => _CarrierImageSource;
            set
            {
                _CarrierImageSource = value;
                RaisePropertyChanged(nameof(CarrierImageSource));
            }
        }

        private double _CarrierImageScale;

        public double CarrierImageScale
        {
            get => _CarrierImageScale;
            set
            {
                _CarrierImageScale = value;
                RaisePropertyChanged(nameof(CarrierImageScale));
            }
        }

        private double _GPSMarkerLeft;

        /// <summary>
        /// Stores the negation of the assigned value, and BoundGPSMarkerInsideViewBox relies on
        /// this when it reads the value back.
        /// </summary>
        public double GPSMarkerLeft
        {
            get => _GPSMarkerLeft;
            set
            {
                _GPSMarkerLeft = 0 - value;
                RaisePropertyChanged(nameof(GPSMarkerLeft));
            }
        }

        private Visibility _GPSOutsideViewVisibility;

        /// <summary>
        /// Raises a change only when the value differs.
        /// </summary>
        public Visibility GPSOutsideViewVisibility
        {
            get => _GPSOutsideViewVisibility;
            set
            {
                if (_GPSOutsideViewVisibility != value)
                {
                    _GPSOutsideViewVisibility = value;
                    RaisePropertyChanged(nameof(GPSOutsideViewVisibility));
                }
            }
        }

        private double _GPSMarkerTop;

        public double GPSMarkerTop
        {
            get => _GPSMarkerTop;
            set
            {
                _GPSMarkerTop = value;
                RaisePropertyChanged(nameof(GPSMarkerTop));
            }
        }

        private double _GPSOriginY;

        public double GPSOriginY
        {
            get => _GPSOriginY;
            set
            {
                _GPSOriginY = value;
                RaisePropertyChanged(nameof(GPSOriginY));
            }
        }

        private double _GPSOriginX;

        public double GPSOriginX
        {
            get => _GPSOriginX;
            set
            {
                _GPSOriginX = value;
                RaisePropertyChanged(nameof(GPSOriginX));
            }
        }

        private int _fixLevel;

        /// <summary>
        /// Unchanged values are ignored, and other values are saved as FixQuality at once.
        /// </summary>
        public int FixLevel
        {
            get => _fixLevel;
            set
            {
                if (_fixLevel == value) return;
                _fixLevel = value;
                _rdSettings.ProjectSettings.FixQuality = value;
                RaisePropertyChanged(nameof(FixLevel));
            }
        }

        private IList<Tuple<string, int, string>> _projections;

        public IList<Tuple<string, int, string>> Projections
        {
            get => _projections;
            set
            {
                _projections = value;
                RaisePropertyChanged(nameof(Projections));
            }
        }

        private Tuple<string, int, string> _projection;

        /// <summary>
        /// Ignores null and the same instance. A new projection disconnects the device, broadcasts
        /// the current positioning settings and clears SearchTerm, which empties the search results
        /// after the throttle.
        /// </summary>
        public Tuple<string, int, string> Projection
        {
            get => _projection;
            set
            {
                if (value == null || _projection == value) return;
                _projection = value;
                _positioningDevice.DisconnectAsync();

                Messenger.Default.Send(new PositioningSettingsChangedMessage()
                {
                    PositioningType = _rdSettings.ProjectSettings.PositioningMethod.GetValueOrDefault(),
                    BaudRate = SelectedBaudRate,
                    ComPort = SelectedComPort,
                    PositioningDeviceOffset = new MIRAController.Models.Geometry(GpsXOffset, GpsYOffset),
                    Projection = _projection.Item1
                });
                SearchTerm = "";

                RaisePropertyChanged(nameof(Projection));
                RaisePropertyChanged(nameof(ProjectionString));
            }
        }

        /// <summary>
        /// Empty when no projection is chosen; otherwise the three tuple items joined by " + ".
        /// </summary>
        public string ProjectionString
        {
            get => _projection == null ? "" : $"{_projection.Item1} + {_projection.Item2} + {_projection.Item3}";
        }

        private string _searchTerm = "";

        /// <summary>
        /// Every assignment, even of the same text, is pushed to the search subject.
        /// </summary>
        public string SearchTerm
        {
            get => _searchTerm;
            set
            {
                _searchTerm = value;
                _searchSubject.OnNext(_searchTerm);
                RaisePropertyChanged(nameof(SearchTerm));
            }
        }

        public string Name { get; set; }

        private System.Windows.Media.Geometry _markerData;
        /// <summary>
        /// Set raises a change only when the new geometry is not equal to the stored one.
        /// </summary>
        public System.Windows.Media.Geometry MarkerData
        {
            get { return _markerData; }
            set { Set(ref _markerData, value); }
        }
    }
}
