/*
 * Drives a map page hosted in an embedded Chromium browser: it loads the page, answers its
 * JavaScript callbacks, and pushes swaths, KML/KMZ overlays, the unit's position and live coverage
 * to it as script calls. Calls made through CallMap are dropped until InitStatus is true. Setting
 * InitStatus true is what first sends the overlays, the swaths and the last position. Positions
 * arrive through the event aggregator, are thinned by ValidatePosition and saved to settings, and
 * Setup restores the unit from there. During a measurement, coverage batches are filtered by a
 * PositionFilter, appended to the current swath and streamed to the map chunk by chunk, while
 * swath clicks on the map are ignored.
 */
using CefSharp;
using CefSharp.Wpf;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using MIRAController.Messages;
using MIRAController.Models;
using MIRAController.Models.Enums;
using MIRAController.Models.MiraData;
using MIRAController.Models.Positioning;
using MIRAController.Models.Settings;
using MIRAController.Models.Triggers;
using MIRAController.Properties;
using MIRAController.Services;
using MIRAController.Utils;
using MIRAController.Views.helpers;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace MIRAController.ViewModels
{
    public class MapViewModel : ViewModelBase, I3DVisualizer, IGridViewModel
    {
        private readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly IRdSettings _rdSettings;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Created by StartMeasurement and read by UpdateData for every coverage position.
        /// </summary>
        private Utils.PositionFilter _positionFilter;
        /// <summary>
        /// True from StartMeasurement until StopMeasurement; while it is set, swath selections
        /// reported by the map are ignored.
        /// </summary>
        private bool _measurementActive;
        private bool _initStatus;
        private double _zoomLevel;
        private MiraPosition _lastPosition;
        private MiraUnit _miraUnit;
        public bool IsVisible { get; set; }

        private IList<Swath> _swaths;
        private Swath _selectedSwath;
        private ChromiumWebBrowser _chromiumWebBrowser;
        /// <summary>
        /// Counts the positions that ValidatePosition accepts without checking; it stops growing at
        /// 2.
        /// </summary>
        private long _validatedPositionCount;

        public bool InitStatus
        {
            get => _initStatus;
            set
            {
                // The field is set before the rest of the setter runs because CallMap checks
                // InitStatus; with the old value still in place, the setupKmz, swath and position
                // calls below would be dropped.
                _initStatus = value;
                if (_initStatus)
                {
                    var kmzService = new KmzService();

                    var kmlFiles = kmzService.GetKmlFilesForProject(_rdSettings.WorkingProjectDirectory);

                    var kmzFiles = kmzService.GetKmzFilesForProject(_rdSettings.WorkingProjectDirectory);

                    // Each overlay file becomes a MapKml entry. For "C:\proj\roads.kmz", Name is
                    // "roads.kmz" (the text after the last backslash) and Type is "kmz" (the text
                    // after the last dot). All entries are sent as active in one JSON array.
                    CallMap("setupKmz", new[] { JsonConvert.SerializeObject(kmlFiles.Concat(kmzFiles).Select(item => new MapKml
                                    {
                                        Name = item.Split('\\').Last(),
                                        Type = item.Split('.').Last(),
                                        Path = item,
                                        Active = true
                                    })
                                )
                            }
                        );

                    if (_rdSettings.Swaths != null)
                    {
                        // Assigning through the Swaths property redraws every stored swath. The
                        // last raw position of the current swath then places the unit and is saved
                        // as the last position.
                        Swaths = _rdSettings.Swaths.Values;

                        if (_rdSettings.CurrentSwath != null)
                        {
                            UpdatePosition(_rdSettings.CurrentSwath.GetRawPositions().LastOrDefault());
                        }
                    }
                }
            }
        }

        public double ZoomLevel
        {
            get => _zoomLevel;
            set
            {
                // Every change is written to the user settings and saved, including the assignment
                // in the constructor and each zoom level reported by the map.
                _zoomLevel = value;
                Settings.Default.ZoomLevel = _zoomLevel;
                Settings.Default.Save();
                RaisePropertyChanged("ZoomLevel");
            }
        }

        public IList<Swath> Swaths
        {
            get => _swaths;
            set
            {
                // reloadMap is true when the old and new lists hold the same number of swaths,
                // with null counted as 0: 3 before and 3 after gives true, 3 before and 4 after
                // gives false. It is passed on to the map's setSelectedSwath.
                var reloadMap = (_swaths?.Count ?? 0) == (value != null ? value.Count : 0);
                _swaths = value;

                if (InitStatus)
                {
                    // The map's swath layer is cleared and rebuilt from the full list, one
                    // addGeoJson call per swath; none of these calls is awaited.
                    CallMap("clearFromSwaths", new object[] { });
                    foreach (var swath in _swaths)
                    {
                        CallMap("addGeoJson", new[] { swath.ToGeoJsonSmoothSwath() });
                    }

                    if (_rdSettings.CurrentSwath != null)
                    {
                        CallMap("setSelectedSwath", new object[] { _rdSettings.CurrentSwath.SwathId.ToString(CultureInfo.InvariantCulture), reloadMap });
                    }
                }
                RaisePropertyChanged("Swaths");
            }
        }

        public Swath SelectedSwath
        {
            get => _selectedSwath;
            set
            {
                // This check also ends the round trip with the SelectSwathMessage handler. This
                // setter sends that message, and the handler assigns CurrentSwath back here. When
                // that is already the selected swath, the setter returns at once.
                if (value == null || value == _selectedSwath) { return; }
                try
                {
                    _selectedSwath = value;
                    // A swath without valid positioning is sent with no arguments, so the map gets
                    // no swath id; a valid one is sent with its id in invariant culture and
                    // reloadMap false.
                    if (!_selectedSwath.PositioningValid)
                    {
                        CallMap("setSelectedSwath", new object[] { });
                    }
                    else
                    {
                        var reloadMap = false;
                        CallMap("setSelectedSwath", new object[] { _selectedSwath.SwathId.ToString(CultureInfo.InvariantCulture), reloadMap });
                    }
                    // Manual = false keeps the handler registered in the constructor from issuing
                    // its own reloading setSelectedSwath call.
                    Messenger.Default.Send(new SelectSwathMessage { Manual = false });
                }
                catch (Exception e)
                {
                    _logger.Error("Could not change swath: " + e.Message);
                }
            }
        }

        public ChromiumWebBrowser Browser
        {
            get => _chromiumWebBrowser;
            set
            {
                _chromiumWebBrowser = value;
                RaisePropertyChanged("Browser");
            }
        }
        
        public MapViewModel(IRdSettings rdSettings, IEventAggregator eventAggregator)
        {
            _rdSettings = rdSettings;
            _eventAggregator = eventAggregator;

            InitWb();
            
            // Coverage batches are processed on a dedicated thread named "TopViewVisualizer".
            // Concat starts one batch's UpdateData only after the previous one has finished.
            _eventAggregator.GetEvent<SwathCoverageMessage>()
                .Select(x => Observable.FromAsync(() => UpdateData(x.CScans))).Concat()
                .SubscribeOn(new NewThreadScheduler((ts) => new Thread(ts) { Name = "TopViewVisualizer" }))
                .Subscribe();

            // Positions that pass ValidatePosition go to UpdatePosition. SelectMany starts each
            // update without waiting for the previous one, unlike the Concat used for coverage
            // batches.
            _eventAggregator.GetEvent<MiraPosition>()
                .Where(ValidatePosition)
                .SelectMany(UpdatePosition)
                .Subscribe();

            // Every SelectSwathMessage re-syncs SelectedSwath with the settings' CurrentSwath;
            // only manual ones also tell the map to select it with reloadMap true.
            Messenger.Default.Register<SelectSwathMessage>(this, (selectSwathMessage) =>
                {
                    SelectedSwath = _rdSettings.CurrentSwath;
                    if (selectSwathMessage.Manual)
                    {
                        var reloadMap = true;
                        CallMap("setSelectedSwath", new object[] { _selectedSwath.SwathId.ToString(CultureInfo.InvariantCulture), reloadMap });
                    }                    
                },
                false);

            ZoomLevel = Settings.Default.ZoomLevel;
        }

        /// <summary>
        /// Replaces the browser. The old one is disposed and the new one gets the custom context
        /// menu. It loads the map page once Chromium is initialized, calls the page's init after
        /// each frame load and exposes mapCallback to its scripts. Setup with reloadMap rebuilds
        /// the map through here.
        /// </summary>
        private void InitWb()
        {
            Browser?.Dispose();
            Browser = new ChromiumWebBrowser
            {
                MenuHandler = new CustomMenuHandler()
            };
                
            Browser.IsBrowserInitializedChanged += Wb_IsBrowserInitializedChanged;                

            Browser.FrameLoadEnd += (sender, args) =>
            {
                // The doubled braces in the interpolated string produce literal braces, giving the
                // tile path pattern Tiles\{z}\{x}\{y}.png.
                var folderPath = $@"Tiles\{{z}}\{{x}}\{{y}}.png";

                Application.Current.Dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(async () =>
                {
                    // init receives the zoom in invariant culture, the two tile settings, the
                    // local tile pattern and true. The last argument is 1 when the project's
                    // OriginTemplate equals the compared name and 0 otherwise.
                    await EvaluateScriptAsync(Browser, "init", new object[]
                    {
                        ZoomLevel.ToString(CultureInfo.InvariantCulture),
                        Settings.Default.MapTilerBasic,
                        Settings.Default.MapTilerSatellite,
                        folderPath,
                        true,
                        (_rdSettings.ProjectSettings.OriginTemplate == "MIRA Compact") ? 1 : 0
                    });
                }));
            };

            // mapCallback is bound lazily, when the page first asks for that object by name; other
            // object names are left unresolved here.
            Browser.JavascriptObjectRepository.ResolveObject += (sender, ev) =>
            {
                var repo = ev.ObjectRepository;
                if (ev.ObjectName == "mapCallback")
                {
                    Action<int> selectSwath = swathId =>
                    {
                        // The click is ignored while a measurement runs or when the id is not a
                        // known swath; otherwise that swath becomes both the settings' current
                        // swath and the selected one.
                        if (!_measurementActive && _rdSettings.Swaths.ContainsKey(swathId))
                        {
                            _rdSettings.CurrentSwath = _rdSettings.Swaths[swathId];
                            SelectedSwath = _rdSettings.CurrentSwath;
                        }
                    };

                    Action init = () =>
                    {
                        var folderPath = $@"Tiles\{{z}}\{{x}}\{{y}}.png";

                        Application.Current.Dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(async () =>
                        {
                            await EvaluateScriptAsync(Browser, "init", new object[]
                            {
                                ZoomLevel.ToString(CultureInfo.InvariantCulture),
                                Settings.Default.MapTilerBasic,
                                Settings.Default.MapTilerSatellite,
                                folderPath,
                                true,
                                (_rdSettings.ProjectSettings.OriginTemplate == "MIRA Compact") ? 1 : 0
                            });
                        }));
                        
                    };

                    Action componentReady = () =>
                    {
                        InitStatus = true;
                    };

                    Action<double> updateZoomLevel = (zoomLevel) =>
                    {
                        ZoomLevel = zoomLevel;
                    };

                    Action<string> mapSnap = (base64String) =>
                    {
                        // Decodes the base64 image and writes it as thumb.png in the working
                        // project directory, replacing any earlier file; bad base64 and I/O errors
                        // are only logged.
                        try
                        {
                            using (var stream = new System.IO.MemoryStream(Convert.FromBase64String(base64String)))
                            {
                                using (var fileStream = new System.IO.FileStream(_rdSettings.WorkingProjectDirectory + "/thumb.png", System.IO.FileMode.Create))
                                {
                                    stream.WriteTo(fileStream);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            _logger.Error("Could not save png of measurement: " + e.Message);
                        }
                    };

                    repo.Register("mapCallback", new CallbackObjectForJs(componentReady, init, selectSwath, updateZoomLevel, mapSnap), true);
                }
            };
        } 

        /// <summary>
        ///     Keep track and initialize map when browser is available
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Wb_IsBrowserInitializedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The handler is attached to each new browser in InitWb, so every replacement browser
            // loads the page again.
            if (Browser.IsBrowserInitialized)
            {
                Browser.Load("customfileprotocol://map/index.html");
            }
        }

        /// <summary>
        /// This object is exposed to the page as mapCallback. Its methods only queue the stored
        /// delegates on the UI thread with BeginInvoke, so the script call returns without waiting.
        /// The delegates run where the bound view-model properties live.
        /// </summary>
        public class CallbackObjectForJs
        {
            private readonly Action _initCallBack;
            private readonly Action _componentReadyCallBack;
            private readonly Action<int> _updateSwathCallBack;
            private readonly Action<double> _updateZoomLevelCallBack;
            private readonly Action<string> _mapSnapCallBack;

            public CallbackObjectForJs(
                Action initCallBack, 
                Action componentReadyCallBack, 
                Action<int> updateSwathCallBack, 
                Action<double> updateZoomLevelCallBack, 
                Action<string> mapSnapCallBack)
            {
                _initCallBack = initCallBack;
                _componentReadyCallBack = componentReadyCallBack;
                _updateSwathCallBack = updateSwathCallBack;
                _updateZoomLevelCallBack = updateZoomLevelCallBack;
                _mapSnapCallBack = mapSnapCallBack;
            }

            public void ComponentReady()
            {
                Application.Current.Dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() => { _componentReadyCallBack(); }));
            }

            public void Init()
            {
                Application.Current.Dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() => { _initCallBack(); }));
            }

            public void SelectedSwath(int swathId)
            {
                Application.Current.Dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() => { _updateSwathCallBack(swathId); }));
            }

            public void ZoomLevel(double zoomLevel)
            {
                Application.Current.Dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() => { _updateZoomLevelCallBack(zoomLevel); }));
            }

            public void MapSnap(string data)
            {
                Application.Current.Dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() => { _mapSnapCallBack(data); }));
            }
        }

        public void RemoveSwath(int swathId)
        {
            // Goes through BrowserHelper rather than the private CallMap, so CallMap's InitStatus
            // check and error logging don't apply to this call.
            BrowserHelper.CallMap(Browser, "removeSwath", new object[] { swathId });
        }

        public Task<JavascriptResponse> EvaluateScriptAsync(ChromiumWebBrowser wb, string script, object[] data)
        {
            // Returns null instead of a task when the browser is missing, disposed or not
            // initialized. Otherwise it calls the named script function, passing data as its
            // arguments when data is given.
            if (wb == null || wb.IsDisposed || !wb.IsInitialized)
            {
                return null;
            }

            if (data != null)
            {
                return wb.EvaluateScriptAsync(script, data);
            }
            else
            {
                return wb.EvaluateScriptAsync(script);
            }
        }

        /// <summary>
        /// Script calls from this class mostly pass through here. Each call is dropped until
        /// InitStatus is true, and any exception is logged with the function name rather than
        /// thrown. This matters because most callers don't await the task.
        /// </summary>
        private async Task CallMap(string function, object[] data)
        {
            try
            {
                if (InitStatus)
                {
                    await EvaluateScriptAsync(Browser, function, data);
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error " + e.Message + " while calling " + function + " in map.");
            }
        }

        private bool ValidatePosition(MiraPosition position)
        {
            // The first two positions are accepted whatever their fix and stored in _lastPosition.
            // After that, FixLevel decides: 0 and unlisted values are rejected, and 1, 2, 3 and 5
            // pass. Level 4 passes only when GetTravelDistance returns more than 0.05, so 0.03 is
            // dropped and 0.06 kept.
            if (_validatedPositionCount < 2)
            {
                _validatedPositionCount = _validatedPositionCount + 1;
                _lastPosition = position;
                return true;
            }

            switch (position.FixLevel)
            {
                case 0:
                    return false;
                case 1:
                    return true;
                case 2:
                    return true;
                case 3:
                    return true;
                case 4:
                    return position.GetTravelDistance() > 0.05;
                case 5:
                    return true;
                default:
                    return false;
            }
        }

        public void Setup(ProjectSettings projectSettings, IList<VirtualChannel> selectedChannels, Swath swath, ChannelTraceHandler channelTraceHandler)
        {
            // A four-argument call binds here rather than to the overload with the optional
            // reloadMap, because C# prefers candidates that need no default values, so this line
            // does not call itself.
            Setup(projectSettings, selectedChannels, swath, channelTraceHandler, true);
        }

        public void Setup(ProjectSettings projectSettings, IList<VirtualChannel> selectedChannels, Swath swath, ChannelTraceHandler channelTraceHandler, bool reloadMap = true)
        {
            Console.WriteLine("Mapviewmodel setup");
            var gpsPosition = new Geometry(projectSettings.GpsXOffset, projectSettings.GpsYOffset);
            UtilityMethods.GetGeometries(selectedChannels, out var geometryFirst, out var geometryLast);
            // The unit's offset is the midpoint of the first and last selected channels, relative
            // to the GPS antenna. With first X 0.2, last X 1.0 and GPS X 0.1, the width is 0.8 and
            // the X offset is 0.2 + 0.4 - 0.1 = 0.5. Y is the first channel's Y minus the GPS Y.
            var miraWidth = Math.Abs(geometryLast.XOffset) - Math.Abs(geometryFirst.XOffset);
            var miraGeometry = new Geometry(geometryFirst.XOffset + (miraWidth / 2) - gpsPosition.XOffset, geometryFirst.YOffset - gpsPosition.YOffset);

            // The unit starts from the last saved position. If deserializing or applying it
            // throws, for example on malformed JSON, the unit is replaced by a new one with no
            // position and the current offset.
            try
            {
                if (_miraUnit == null)
                {
                    _miraUnit = new MiraUnit(JsonConvert.DeserializeObject<MiraPosition>(Settings.Default.LastPosition), miraGeometry);
                }
                else
                {
                    _miraUnit.gpsOffset = miraGeometry;
                    _miraUnit.SetPosition(JsonConvert.DeserializeObject<MiraPosition>(Settings.Default.LastPosition));
                }
            }
            catch  
            {
                _miraUnit = new MiraUnit(null, miraGeometry);
            }

            // Type is receivers times transmitters, so 2 and 4 give "8 channel system".
            // TriggerInterval is the distance interval for wheel triggering and the time interval
            // otherwise, both with three decimals, so 0.25 becomes "0.250".
            _miraUnit.SetProperty("Type", (_rdSettings.ProjectSettings.Receivers.Count * _rdSettings.ProjectSettings.Transmitters.Count).ToString()
                                          + " channel system");
            _miraUnit.SetProperty("Version", _rdSettings.Version);
            _miraUnit.SetProperty("MiraWidth", miraWidth);
            _miraUnit.SetProperty("Samples", _rdSettings.ProjectSettings.Samples);
            _miraUnit.SetProperty("Stacks", _rdSettings.ProjectSettings.Stacks);
            _miraUnit.SetProperty("Frequency", _rdSettings.ProjectSettings.Frequency);
            _miraUnit.SetProperty("GPSYOffset", _rdSettings.ProjectSettings.GpsYOffset);
            _miraUnit.SetProperty("GPSXOffset", _rdSettings.ProjectSettings.GpsXOffset);
            _miraUnit.SetProperty("TriggerInterval", _rdSettings.ProjectSettings.TriggerProperty.Source == TriggerProperty.TSource.Wheel
                ? _rdSettings.ProjectSettings.DistanceInterval.ToString("0.000", CultureInfo.InvariantCulture)
                : _rdSettings.ProjectSettings.TimeInterval.ToString("0.000", CultureInfo.InvariantCulture));
            _miraUnit.SetProperty("TriggerType", _rdSettings.ProjectSettings.TriggerProperty.Source.ToString());
            _miraUnit.SetProperty("Orientation", _rdSettings.ProjectSettings.MeasurementDirection.ToString());


            // With reloadMap the browser is recreated; StartMeasurement passes false, so the
            // loaded page stays in place.
            if (reloadMap)
            {
                InitWb();
            }

            if (projectSettings.PositioningMethod != PositioningTypes.NoPositioning)
            {
                CallMap("setPosition", new object[] { _miraUnit.ToGeoJson() });
            }
        }
        
        public void StopMeasurement()
        {
            // Requests getPng from the map before clearing the flag, which lets swath selection
            // from the map work again.
            CallMap("getPng", new object[] { });
            _measurementActive = false;
        }

        public void StartMeasurement(ChannelTraceHandler channelTraceHandler)
        {
            // The flag blocks map swath clicks first. Setup then reuses the current browser. A
            // fresh PositionFilter with 0.001 is in place before UpdateData filters this
            // measurement's coverage. The follow-mode value "3" is passed to the map as is.
            _measurementActive = true;
   
            var selectedChannels = _rdSettings.VirtualChannels.Where(x => x.ChannelSelected).ToList();

            Setup(_rdSettings.ProjectSettings, selectedChannels, _rdSettings.CurrentSwath, channelTraceHandler, false);
            _positionFilter = new Utils.PositionFilter(0.001);
            CallMap("setFollowMode", new object[] { "3" });
        }

        public void TearDown()
        {
            // Clearing the list through the property also clears the map's swath layer once the
            // page is ready.
            Swaths = new List<Swath>();
        }

        /// <summary>
        /// Each scan whose position passes the filter is added to the current swath, and the whole
        /// swath is re-sent as chunked GeoJSON. Each call is awaited before the next scan. An
        /// exception stops the rest of the batch and is logged. Unit is returned so the task fits
        /// the Observable.FromAsync pipeline.
        /// </summary>
        private async Task<Unit> UpdateData(IList<CScan> cScans)
        {
            try
            {
                foreach (var cScan in cScans)
                {
                    if (!_positionFilter.Filter(cScan.MiraPosition, false))
                    {
                        continue;
                    }
                    _rdSettings.CurrentSwath.AddPosition(cScan.MiraPosition);
                    await CallMap("addSwathChunk", new object[] { _rdSettings.CurrentSwath.ToChunkedGeoJsonSwath() });
                }
            }
            catch (Exception e)
            {
                _logger.Error("Failed to add position to swath: " + e.Message);
            }

            return Unit.Default;
        }

        /// <summary>
        /// Moves the unit, redraws it and saves the position as JSON in the settings, so Setup can
        /// restore it later; null positions are skipped. The Unit result lets SelectMany consume
        /// the task.
        /// </summary>
        private async Task<Unit> UpdatePosition(MiraPosition pos)
        {
            if (pos == null) { return Unit.Default; }
            _miraUnit.SetPosition(pos);
            await CallMap("setPosition", new object[] { _miraUnit.ToGeoJson() });
            Settings.Default.LastPosition = JsonConvert.SerializeObject(pos);
            Settings.Default.Save();
            return Unit.Default;
        }        
    }
}
