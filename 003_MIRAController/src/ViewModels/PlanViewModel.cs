/*
 * Backs the planning page: it holds the current project's plan fields (application area, notes,
 * date), the project's KML/KMZ overlay layers and the saved offline map areas, and drives an
 * embedded Chromium map through BrowserHelper calls. Setup loads the plan, layers and saved
 * extents and rebuilds the browser, and TearDown saves the plan again. The map page reaches back
 * through a bound "mapCallback" object. Its save action reads the visible coordinates and starts a
 * background tile download, and the download announces completion with an
 * OfflineMapDownloadSuccess message that prompts for a name and stores the extent under
 * _itemsLock. Deleting an extent removes only the tiles that no other saved extent covers, and
 * every layer or extent change is resent to the map as JSON.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using BruTile;
using BruTile.Cache;
using CefSharp;
using CefSharp.Wpf;
using DotSpatial.Projections;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MahApps.Metro.Controls.Dialogs;
using MIRAController.Models;
using static MIRAController.Models.Constants;
using MIRAController.Models.Settings;
using MIRAController.Utils;
using MIRAController.Utils.Navigation;
using MIRAController.Views.helpers;
using NLog;
using Newtonsoft.Json;
using MIRAController.Services;
using Ookii.Dialogs.Wpf;
using Application = System.Windows.Application;

namespace MIRAController.ViewModels
{
    /// <summary>
    /// Most plan-backed properties dereference _projectPlan, which is only assigned in Setup, so
    /// their setters rely on Setup having run first.
    /// </summary>
    public class PlanViewModel : ViewModelBase, IPageViewModel
    {
        private IProjectPlanRepository _projectPlanRepo;
        private ProjectPlan _projectPlan;

        private IRdSettings _rdSettings;
        private bool _selected;
        /// <summary>
        /// Root folder of downloaded tiles; DirSize and DeleteTilesFromExtent both work beneath it.
        /// </summary>
        private readonly string _tilePath = OfflineTileService.TilePath;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Deepest level both downloaded and deleted; DownloadArea and DeleteTilesFromExtent read
        /// the current value, so it must not change between downloading an area and deleting it if
        /// all of that area's levels are to be removed.
        /// </summary>
        private int _maxZoom = 19;
        /// <summary>
        /// Downloads tiles and supplies the tile Schema used to work out which tiles an extent
        /// covers.
        /// </summary>
        private readonly OfflineTileService _offlineTiles = new OfflineTileService();
        private KmzService _kmzService;

        private ChromiumWebBrowser _chromiumWebBrowser;
        public ChromiumWebBrowser Browser
        {
            get => _chromiumWebBrowser;
            set
            {
                _chromiumWebBrowser = value;
                RaisePropertyChanged("Browser");
            }
        }


        private double _zoomLevel;
        public double ZoomLevel
        {
            get => _zoomLevel;
            set
            {
                _zoomLevel = value;
                // Every assignment writes and saves the application settings, including the
                // constructor's, which stores back the value it just read.
                Properties.Settings.Default.ZoomLevel = value;
                Properties.Settings.Default.Save();
                RaisePropertyChanged("ZoomLevel");
            }
        }

        private bool _downloadActive;
        public bool DownloadActive
        {
            get => _downloadActive;
            set
            {
                _downloadActive = value;
                // Kept in step here so bindings that need the negated flag never see both values
                // equal.
                DownloadActiveInverted = !value;
                RaisePropertyChanged("DownloadActive");
            }
        }

        private bool _downloadActiveInverted;
        public bool DownloadActiveInverted
        {
            get => _downloadActiveInverted;
            set
            {
                _downloadActiveInverted = value;
                RaisePropertyChanged("DownloadActiveInverted");
            }
        }

        private int _downloadPercent;

        public int DownloadPercent
        {
            get => _downloadPercent;
            set
            {
                // Only the upper bound is clamped: 104 becomes 100, while a negative value passes
                // through unchanged.
                _downloadPercent = (value > 100) ? 100 : value;
                RaisePropertyChanged("DownloadPercent");
            }
        }

        private double _usedStorage;
        public double UsedStorage
        {
            get => _usedStorage;
            set
            {
                _usedStorage = value;
                RaisePropertyChanged("UsedStorage");
            }
        }

        /// <summary>
        /// Extent of a finished download that is waiting for a name. It is set on the download
        /// thread, cleared once saved, and checked in Setup for a download that ended while
        /// IsEnabled was false.
        /// </summary>
        private MapExtent _offlineMapDownloadedInBackground;
        
        public bool Selected
        {
            get => _selected;
            set
            {
                _selected = value;
                RaisePropertyChanged("Selected");
            }
        }


        public int MaxZoom
        {
            get => _maxZoom;
            set
            {
                _maxZoom = value;
                RaisePropertyChanged("MaxZoom");
            }
        }
        
        public bool _isSelectable;
        public bool IsSelectable
        {
            get => _isSelectable;
            set
            {
                _isSelectable = value;
                RaisePropertyChanged("IsSelectable");
            }
        }
        
        /// <summary>
        /// Guards Extents. Setup hands this same object to EnableCollectionSynchronization so that
        /// WPF bindings lock on it while SaveOfflineMap adds an item from a non-UI thread.
        /// </summary>
        private object _itemsLock = new object();

        public PlanViewModel(IRdSettings rdSettings, IProjectPlanRepository projectPlanRepository)
        {
            Name = WorkflowTabs.TabView.Plan.ToString();
            _rdSettings = rdSettings;
            _projectPlanRepo = projectPlanRepository;
            ZoomLevel = Properties.Settings.Default.ZoomLevel;

            _itemsLock = new object();
            
            // Creates a first browser. Setup calls InitWb again, which disposes this one and
            // builds a replacement.
            InitWb();

            // The download command sends this message once the tiles are on disk. While the page
            // is enabled the user names the area and it is saved at once; otherwise the extent
            // stays pending for the next Setup. DownloadActive is cleared in both cases.
            Messenger.Default.Register<OfflineMapDownloadSuccess>(this, async a =>
            {
                if (IsEnabled)
                {
                    var offlineAreaName = await AskUserForOfflineMapName();

                    // The message handler and the Setup path can both save, and both add to
                    // Extents, so they share the collection's lock.
                    lock (_itemsLock)
                    {
                        SaveOfflineMap(_offlineMapDownloadedInBackground, offlineAreaName);
                        _offlineMapDownloadedInBackground = null;
                    }
                }

                DownloadActive = false;
            });
        }

        /// <summary>
        /// MahApps returns null when the input dialog is cancelled. Callers save the area anyway
        /// with that name. Callers run on any thread; the dialog is shown on the UI thread.
        /// </summary>
        private async Task<string?> AskUserForOfflineMapName()
        {
            var dialogSettings = new MetroDialogSettings
            {
                ColorScheme = MetroDialogColorScheme.Theme
            };
            // InvokeAsync yields a Task of a Task because the dialog call is itself asynchronous;
            // Unwrap flattens it so the await returns the typed name.
            return await Application.Current.Dispatcher.InvokeAsync(() => DialogCoordinator.Instance.ShowInputAsync(this, "Save offline maps", "Saved offline area name", dialogSettings)).Task.Unwrap();
        }

        public string? ProjectName { get; set; }
        public string? Name { get; set; }
        public bool IsEnabled { get; set; }
        
        private ObservableCollection<string> _applicationAreas = 
            new ObservableCollection<string>
            {
                ApplicationAreaNames.Archaeology,
                ApplicationAreaNames.AsphaltInvestigation,
                ApplicationAreaNames.BedrockMapping,
                ApplicationAreaNames.ConcreteAndRebar,
                ApplicationAreaNames.RoadInvestigationAndMapping,
                ApplicationAreaNames.UtilityLocating
            };
        public ObservableCollection<string> ApplicationAreas
        {
            get => _applicationAreas;
            set
            {
                _applicationAreas = value;
                RaisePropertyChanged("ApplicationAreas");
            }
        }
        public string? SelectedApplicationArea {
            get
            {
                var area = _projectPlan?.ApplicationArea ?? ApplicationAreaNames.Archaeology;
                
                // A stored area that is no longer in the list, or an empty one, falls back to
                // Archaeology rather than leaving the picker without a selection.
                if (string.IsNullOrEmpty(area) || !_applicationAreas.Any(a => a == area))
                {
                    return ApplicationAreaNames.Archaeology;
                }

                return area;
            }
            set
            {
                _projectPlan.ApplicationArea = value;
                RaisePropertyChanged("SelectedApplicationArea");
            }
        }
        
        public string? Notes
        {
            // Gives the view an empty string before any plan is loaded.
            get => _projectPlan?.Notes ?? "";
            set
            {
                _projectPlan.Notes = value;
                RaisePropertyChanged("Notes");
            }
        }
        public DateTime? ProjectDate
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_projectPlan?.Date))
                {
                    return null;
                }

                // A string that fails to parse returns DateTime.MinValue, not null. Parsing uses
                // the current culture, as the setter's ToString does, so the stored text
                // round-trips only under the same culture.
                DateTime.TryParse(_projectPlan.Date, out var result);

                return result;
            }
            set
            {
                // Setting null stores an empty string, because Nullable ToString returns ""
                // without a value, and the getter then returns null again.
                _projectPlan.Date = value.ToString();
                RaisePropertyChanged("ProjectDate");
            }
        }

        private ObservableCollection<MapExtent> _extents;
        public ObservableCollection<MapExtent> Extents
        {
            get => _extents;
            set
            {
                _extents = value;
                RaisePropertyChanged("Extents");
            }
        }

        private ObservableCollection<MapKml>? _layers;

        public ObservableCollection<MapKml>? Layers
        {
            get => _layers;
            set
            {
                _layers = value;
                RaisePropertyChanged("Layers");
            }
        }
        
        public void Setup()
        {
            _projectPlan = _projectPlanRepo.GetOrCreatePlanForCurrentProject();
            
            _layers = new ObservableCollection<MapKml>();
            // The service must exist before RefreshLayers, which asks it for the project's KML and
            // KMZ files.
            _kmzService = new KmzService();
            
            RefreshLayers();

            // The settings list and Extents are separate collections, so SaveOfflineMap adds to
            // both and the delete command writes Extents back as a whole.
            Extents = new ObservableCollection<MapExtent>(Properties.Settings.Default.OfflineMapExtents);
            BindingOperations.EnableCollectionSynchronization(Extents, _itemsLock);
            // Creates the tile root if it is absent, which DirSize needs; the call does nothing
            // when the folder already exists.
            Directory.CreateDirectory(_tilePath);
            
            ProjectName = _rdSettings.WorkingProjectName ?? "";
            // The plan object was just replaced, so these notifications make the bindings read the
            // new plan's values.
            RaisePropertyChanged("ProjectDate");
            RaisePropertyChanged("Notes");
            RaisePropertyChanged("ProjectName");
            RaisePropertyChanged("SelectedApplicationArea");

            // Gives the page a fresh browser, which loads the map and re-registers mapCallback.
            InitWb();
                
            // This handles a download that finished while the page was torn down. The save runs
            // off the UI thread under _itemsLock.
            if (_offlineMapDownloadedInBackground != null)
            {
                // The dialog call is marshalled to the UI thread inside AskUserForOfflineMapName,
                // so running it from the thread pool is allowed.
                Task.Run(async () =>
                {
                    var offlineAreaName = await AskUserForOfflineMapName();

                    lock (_itemsLock)
                    {
                        SaveOfflineMap(_offlineMapDownloadedInBackground, offlineAreaName);
                    }
                    
                    _offlineMapDownloadedInBackground = null;
                });
            }

            // From here on, the message handler saves finished downloads itself instead of leaving
            // them for the next Setup.
            IsEnabled = true;
        }

        public void TearDown()
        {
            // Persists the edited plan fields; IsEnabled turns false so that a download finishing
            // after this is kept pending.
            _projectPlanRepo.SaveForCurrentProject(_projectPlan);
            IsEnabled = false;
        }
        
        public RelayCommand UploadLayer
        {
            get
            {
                // A new command is built on every read, and the map's openFileDialogCommand
                // callback runs it through this property.
                return new RelayCommand(() =>
                {
                    var openFileDialog = new VistaOpenFileDialog
                    {
                        Multiselect = true,
                        Filter = "Files|*.kml;*.kmz"
                    };

                    if (openFileDialog.ShowDialog() != true)
                    {
                        return;
                    }

                    if (!Directory.Exists(Path.Combine(_rdSettings.WorkingProjectDirectory, "layers")))
                    {
                        Directory.CreateDirectory(Path.Combine(_rdSettings.WorkingProjectDirectory, "layers"));
                    }

                    foreach (var fullFilePath in openFileDialog.FileNames)
                    {
                        // Layer paths are relative to the project directory, such as
                        // "layers\roads.kml", which is the form the delete command combines with
                        // WorkingProjectDirectory.
                        var file = FileToMapLayer(Path.Combine("layers",
                            fullFilePath.Split('\\')
                                .Last())); 

                        // Duplicates are detected by relative path, so choosing roads.kml twice,
                        // or from two folders, adds only one layer and copies only the first file.
                        if (Layers.FirstOrDefault(layer => file.Path == layer.Path) ==
                            null)
                        {
                            // Overwrite is enabled, so a file already in the layers folder without
                            // a matching layer entry is replaced.
                            File.Copy(fullFilePath, Path.Combine(_rdSettings.WorkingProjectDirectory, "layers",
                                fullFilePath.Split('\\')
                                    .Last()), true);
                            Layers.Add(FileToMapLayer(Path.Combine("layers",
                                fullFilePath.Split('\\')
                                    .Last())));
                        }
                    }

                    UpdateOfflineVisualization();
                });
            }
        }

        public RelayCommand<MapKml?> DeleteMapLayerCommand
        {
            get
            {
                return new RelayCommand<MapKml?>(mapLayer =>
                {
                    try
                    {
                        // Layers are matched by relative path. The file is deleted before the
                        // entry is removed, so a failed delete leaves the layer listed and only
                        // writes the exception to standard error.
                        var found = Layers.First(layer =>
                            layer.Path == mapLayer.Path);

                        if (found == null)
                        {
                            return;
                        }
                        
                        File.Delete(Path.Combine(_rdSettings.WorkingProjectDirectory,found.Path));
                        Layers.Remove(found);
                        UpdateOfflineVisualization();
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e);
                    }
                });
            }
        }
        
        public RelayCommand<MapKml?> MapLayerToggleVisibilityCommand
        {
            get
            {
                return new RelayCommand<MapKml?>(mapLayer =>
                {
                    try
                    {
                        var found = Layers.First(layer =>
                            layer.Path == mapLayer.Path);

                        if (found == null)
                        {
                            return;
                        }

                        var index = Layers.IndexOf(found);

                        found.Active = !found.Active;
                        // Assigning the same instance back raises a Replace change on the
                        // collection, so list bindings refresh even though only a property of the
                        // item changed.
                        Layers[index] = found;
                        
                        UpdateOfflineVisualization();
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e);
                    }
                });
            }
        }

        public RelayCommand<MapExtent?> DeleteMapExtentCommand
        {
            get
            {
                return new RelayCommand<MapExtent?>(mapExtent =>
                {
                    try
                    {
                        var found = Extents.First(extent =>
                            extent.Id == mapExtent!.Id);

                        if (found == null)
                        {
                            return;
                        }
                        
                        try
                        {
                            // Saved extents are in WGS84 degrees, while the tile schema works in
                            // Web Mercator metres.
                            var originProjection = KnownCoordinateSystems.Geographic.World.WGS1984;
                            var destProjection = KnownCoordinateSystems.Projected.World.WebMercator;
                            
                            var idxToRemove = Extents.IndexOf(found);
                            var allExt = new List<Extent>();
                            var allZoom = new List<int>();

                            // Every extent is reprojected, not only the one being deleted, so that
                            // positions in allExt match positions in Extents and idxToRemove
                            // selects the right one.
                            foreach (var extent in Extents)
                            {
                                // The four values form two x/y points, (West, South) and (East,
                                // North), which ReprojectPoints converts in place. The z array
                                // holds one height for each of the two points.
                                var southWestNorthEast = new[]
                                    { extent.WestLon, extent.SouthLat, extent.EastLon, extent.NorthLat };
                                var z = new double[2];
                                Reproject.ReprojectPoints(southWestNorthEast, z, originProjection, destProjection, 0,
                                    2);
                                allExt.Add(new Extent(southWestNorthEast[0], southWestNorthEast[1], southWestNorthEast[2],
                                    southWestNorthEast[3]));
                                allZoom.Add(extent.Zoom);
                            }

                            DeleteTilesFromExtent(allExt.ToArray(), allZoom.ToArray(), idxToRemove);
                        }
                        catch (Exception e)
                        {
                            // Tile removal failures are only logged; the extent is still removed
                            // from the list and from the settings below.
                            _logger.Error(e, "Error while removing tiles: " + e.Message);
                        }
                        
                        Extents.Remove(found);
                        // Used storage is bytes divided by 1,000,000, so 52,428,800 bytes shows as
                        // 52.43.
                        UsedStorage = DirSize(new DirectoryInfo(Path.GetFullPath(_tilePath))) / 1000000.0;
                        Properties.Settings.Default.OfflineMapExtents = Extents.ToList();
                        Properties.Settings.Default.Save();
                        UpdateOfflineVisualization();
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e);
                    }
                });
            }
        }

        public RelayCommand<MapExtent?> MapExtentToggleVisibilityCommand
        {
            get
            {
                return new RelayCommand<MapExtent?>(mapExtent =>
                {
                    try
                    {
                        var found = Extents.First(extent =>
                            extent.Id == mapExtent.Id);

                        if (found == null)
                        {
                            return;
                        }
                        
                        var index = Extents.IndexOf(found);

                        found.Active = !found.Active;
                        Extents[index] = found;

                        UpdateOfflineVisualization();
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e);
                    }
                });
            }
        }
        
        public RelayCommand<string?> DownloadOfflineMapCommand
        {
            get
            {
                // The true argument is MvvmLight's keepTargetAlive flag, so the command holds a
                // strong reference to this lambda.
                return new RelayCommand<string?>(async param =>
                    {
                        DownloadActive = true;
                        // Tells the map that a download has begun, so it can show progress.
                        BrowserHelper.CallMap(Browser, "setDownloadingOffLineMapArea", "{ \"download\": true }");
                        
                        // Clears any extent still pending, so only this download's extent is saved
                        // when the message arrives.
                        _offlineMapDownloadedInBackground = null;

                        await Task.Run(async () =>
                        {
                            try
                            {
                                // The parameter is the JSON returned by the map's
                                // getMapCoordinates.
                                var mapExtent = JsonConvert.DeserializeObject<MapExtent>(param);

                                // The progress callback runs off the UI thread; it updates the
                                // bound percentage and forwards the same value to the map.
                                await _offlineTiles.DownloadArea(mapExtent, MaxZoom, percent =>
                                {
                                    DownloadPercent = percent;
                                    BrowserHelper.CallMap(Browser, "updateOfflineMapAreaProgress", DownloadPercent.ToString(CultureInfo.InvariantCulture));
                                });

                                // Assigned before the message is sent, because the message handler
                                // and Setup read the extent from this field.
                                _offlineMapDownloadedInBackground = mapExtent;
                                
                                UsedStorage = DirSize(new DirectoryInfo(Path.GetFullPath(_tilePath))) / 1000000.0;
                                
                                Messenger.Default.Send(new OfflineMapDownloadSuccess());
                            }
                            catch (Exception e)
                            {
                                _logger.Error("Error while downloading offline tiles: " + e.Message);
                                // No success message is sent after a failure, so DownloadActive is
                                // cleared here instead.
                                DownloadActive = false;
                            }
                        });
                    }, true);
            }
        }

        private void SaveOfflineMap(MapExtent mapExtent, string offlineAreaName)
        {
            mapExtent.Name = offlineAreaName;
            // A new Guid is assigned on every save; the delete and visibility commands find
            // extents by this Id. The name can be null if the dialog was cancelled.
            mapExtent.Id = Guid.NewGuid().ToString();
            
            Extents.Add(mapExtent);
            
            Properties.Settings.Default.OfflineMapExtents.Add(mapExtent);
            Properties.Settings.Default.Save();

            // Tells the map that the download has ended, then resends the lists so the new area
            // appears.
            BrowserHelper.CallMap(Browser, "setDownloadingOffLineMapArea", "{ \"download\": false }");
            UpdateOfflineVisualization();
        }

        /// <summary>
        /// Sums the byte lengths of all files in the folder and its subfolders recursively. The
        /// folder must exist, which Setup ensures for the tile root.
        /// </summary>
        public static long DirSize(DirectoryInfo d)
        {
            long size = 0;
            // Add file sizes.
            var fis = d.GetFiles();
            foreach (var fi in fis)
            {
                size += fi.Length;
            }

            var dis = d.GetDirectories();
            foreach (var di in dis)
            {
                size += DirSize(di);
            }

            return size;
        }
        
        private void InitWb()
        {
            // The browser this one replaces is released first.
            Browser?.Dispose();
            Browser = new ChromiumWebBrowser
            {
                MenuHandler = new CustomMenuHandler()
            };
            
            Browser.IsBrowserInitializedChanged += Wb_IsBrowserInitializedChanged;

            // Fires when page script asks for a bound object by name; only "mapCallback" is given
            // one here.
            Browser.JavascriptObjectRepository.ResolveObject += (sender, ev) =>
            {
                var repo = ev.ObjectRepository;

                if (ev.ObjectName == "mapCallback")
                {
                    Action setup = delegate
                    {
                        // The {z}/{x}/{y} template follows the same level, column, row layout that
                        // DeleteTilesFromExtent removes files from.
                        var folderPath = "Tiles\\{z}\\{x}\\{y}.png";
                        
                        // The map's init function is queued on the WPF dispatcher with the stored
                        // zoom, the two MapTiler settings and the tile template.
                        Application.Current.Dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(async () =>
                        {
                            await BrowserHelper.EvaluateScriptAsync(Browser, "init", ZoomLevel.ToString(CultureInfo.InvariantCulture), Properties.Settings.Default.MapTilerBasic, Properties.Settings.Default.MapTilerSatellite, folderPath, false);
                        }));
                    };

                    Action updateUI = delegate
                    {
                        UpdateOfflineVisualization();

                        // A download can still be running when the map page reloads, so the
                        // downloading state is sent again to restore the progress display.
                        if (DownloadActive)
                        {
                            RaisePropertyChanged("DownloadActive");
                            BrowserHelper.CallMap(Browser, "setDownloadingOffLineMapArea", "{ \"download\": true }");
                        }
                    };

                    Action<bool> updateZoom = delegate(bool i) { }; 
                    Action<double> updateStorage = delegate(double i ) { };

                    Action openFileDialogCommand = delegate()
                    {
                        if (UploadLayer.CanExecute(null))
                        {
                            UploadLayer.Execute(null);
                        }

                    };

                    // Starts the coordinate read and download flow that SaveOfflineMapTiles
                    // implements.
                    Action saveMap = SaveOfflineMapTiles;

                    var callback = new CallbackObjectForJs(updateUI, setup, updateZoom, updateStorage,
                        openFileDialogCommand,
                        saveMap);
                    
                    // The true argument registers the object as an async binding in CefSharp, so
                    // calls from script return promises.
                    repo.Register("mapCallback", callback, true);
                }
            };
        }

        private void Wb_IsBrowserInitializedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (Browser.IsBrowserInitialized)
            {
                // Loads the map page once the browser reports it is initialized; the handler does
                // nothing when the flag changes back.
                Browser.Load("customfileprotocol://map/index.html");
            }
        }

        private void UpdateOfflineVisualization()
        {
            // Complete lists are sent each time, not just changes, including the Active flags the
            // visibility commands toggle.
            BrowserHelper.CallMap(Browser, "setupKmz", JsonConvert.SerializeObject(Layers));
            BrowserHelper.CallMap(Browser, "updateOfflineMapAreas", JsonConvert.SerializeObject(Extents));
        }
        
        private void RefreshLayers()
        {
            var kmls = _kmzService.GetKmlFilesForProject(_rdSettings.WorkingProjectDirectory);
            var kmzs = _kmzService.GetKmzFilesForProject(_rdSettings.WorkingProjectDirectory);

            // KML files come before KMZ files, and each one starts out visible.
            Layers = new ObservableCollection<MapKml>(kmls.Concat(kmzs)
                .Select(item => FileToMapLayer(item)));
        }

        private MapKml FileToMapLayer(string file)
        {
            // Splits on the last backslash and the last dot, so "layers\roads.kmz" gives the name
            // "roads.kmz" and the type "kmz". A name with no dot yields the whole path as its
            // type.
            return new MapKml
            {
                Name = file.Split('\\').Last(),
                Type = file.Split('.').Last(),
                Path = file,
                Active = true
            };
        }
        
        /// <summary>
        /// async void because it is handed to the map as a plain Action; exceptions therefore have
        /// to be caught here rather than by a caller.
        /// </summary>
        private async void SaveOfflineMapTiles()
        {
            try {
                var response = await Browser.EvaluateScriptAsync("getMapCoordinates");

                if (response.Success)
                {
                    // The script result is expected to be the JSON text of a MapExtent, which
                    // DownloadOfflineMapCommand deserializes.
                    var mapCoordinates = (string) response.Result;

                    if (DownloadOfflineMapCommand.CanExecute(mapCoordinates))
                    {
                        DownloadOfflineMapCommand.Execute(mapCoordinates);
                    }
                }
            } catch (Exception e) {
                _logger.Error(e, "Error while calling {} in map.", "getMapCoordinates");
            }
        }
        
        public void DeleteTilesFromExtent(Extent[] allExt, int[] levelId, int extToDelete)
        {        
            // Range takes a start and a count, so a start of 12 with MaxZoom 19 gives a count of
            // 8, covering levels 12 through 19.
            var values = Enumerable.Range(levelId[extToDelete], MaxZoom - levelId[extToDelete] + 1);
            
            var ext = allExt[extToDelete];
            // Selected by position, since Extent compares by value: another saved area with exactly
            // the same bounds is kept.
            var extentsToSave = allExt.Where((extent, i) => i != extToDelete).ToList();

            foreach (var zoomLevel in values)
            {
                // Lists the tiles that the Web Mercator extent covers at this level.
                var tileInfos = _offlineTiles.Schema.GetTileInfos(ext, zoomLevel);

                // Each level has its own try, so a failure skips only the rest of that level and
                // deletion carries on at the next one.
                try {
                    foreach (var tIf in tileInfos)
                    {
                        if (!CheckIfShared(tIf, extentsToSave, zoomLevel))
                        {
                            // The Level/Col/Row.png layout must match the one written by
                            // OfflineTileService.
                            File.Delete((_tilePath + "/" + tIf.Index.Level.ToString() + "/" + tIf.Index.Col.ToString()) + "/" + tIf.Index.Row.ToString() +".png");
                        }
                    }
                } catch (Exception e) {
                    _logger.Error("Error deleting tiles:" + e.Message); 
                }
            }
        }

        /// <summary>
        /// Returns true when any kept extent covers the same column and row at this level; the
        /// level itself is not compared because both lists are built for zoomLevel. The kept
        /// extents' tiles are recomputed for every tile checked.
        /// </summary>
        private bool CheckIfShared(TileInfo tIf, List<Extent> extentsToSave, int zoomLevel)
        {
            foreach (var extentToSave in extentsToSave)
            {
                var tileInfos = _offlineTiles.Schema.GetTileInfos(extentToSave, zoomLevel); 
                foreach (var tileInfo in tileInfos)
                {
                    if (tIf.Index.Col == tileInfo.Index.Col)
                    {
                        if (tIf.Index.Row == tileInfo.Index.Row)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }
    
    /// <summary>
    /// Carries no data; the finished extent travels through _offlineMapDownloadedInBackground.
    /// </summary>
    internal class OfflineMapDownloadSuccess
    {
    }
}
