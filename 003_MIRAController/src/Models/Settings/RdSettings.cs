/*
 * Keeps the state of an open project: its ProjectSettings, the swaths found in the project folder,
 * the virtual channels derived from the settings, and a dirty flag shared with ProjectSettings.
 * The constructor reads the screen size, the wheel list from application settings, the projection
 * list from a resource file and the application version. LoadSettings needs
 * WorkingProjectDirectory to be set first, because it scans that folder for numbered swath files
 * and makes the last one current. AddSwath and DeleteSwath create and remove numbered swath files.
 * SaveSettings writes the project YAML into the project folder and a second copy under application
 * data.
 */
using GalaSoft.MvvmLight.Messaging;
using MIRAController.Exceptions;
using MIRAController.Messages;
using MIRAController.Models.MiraData;
using MIRAController.Models.Triggers;
using MIRAController.Utils;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace MIRAController.Models.Settings
{
    public class RdSettings:IRdSettings
    {
        public string Version { get; set; }

        private IList<TriggerType> _triggers;

        public IList<TriggerType> Triggers
        {
            get => _triggers;
            set
            {
                _triggers = value;
                IsUpdated = true;
            }
        }

        /// <summary>
        /// Path to working project
        /// </summary>
        private string _workingProjectDirectory;
        public string WorkingProjectDirectory
        {
            get => _workingProjectDirectory;
            set
            {
                _workingProjectDirectory = value;
                // The name is the last backslash-separated segment, so C:\Data\Site1 gives Site1.
                // Path and name are saved to the application settings immediately, but this setter
                // does not raise IsUpdated.
                _workingProjectName = value.Split('\\').Last();

                Properties.Settings.Default.LastProjectPath = _workingProjectDirectory;
                Properties.Settings.Default.LastProjectName = _workingProjectName;
                Properties.Settings.Default.Save();
            }
        }
        /// <summary>
        /// MIRA Project name
        /// </summary>
        private string _workingProjectName;
        public string WorkingProjectName
        {
            get => _workingProjectName;
            set
            {
                // Setting the name alone changes neither the directory nor the last-project name
                // saved in the application settings.
                _workingProjectName = value;
                IsUpdated = true;
            }
        }

        private Swath _currentSwath;

        public Swath CurrentSwath
        {
            get => _currentSwath;
            set
            {
                _currentSwath = value;
                IsUpdated = true;
            }
        }

        /// <summary>
        /// Swaths are keyed by swath number. SortedList keeps its keys ascending, so Last() is the
        /// highest-numbered swath. The list stays null until LoadSettings assigns it, and AddSwath
        /// and DeleteSwath need it assigned.
        /// </summary>
        public SortedList<int, Swath> Swaths { get; set; }

        private bool _isUpdated;

        private IList<VirtualChannel> _virtualChannels;
        public IList<VirtualChannel> VirtualChannels
        {
            get => _virtualChannels;
            set
            {
                _virtualChannels = value;
                IsUpdated = true;
            }
        }

        private IList<ReceiverUnit> _rxModules;
        public IList<ReceiverUnit> RxModules
        {
            get => _rxModules;
            set
            {
                _rxModules = value;
                IsUpdated = true;
            }
        }

        private HashSet<int> _topViewChannels;
        public HashSet<int> TopViewChannels
        {
            get => _topViewChannels;
            // The TopViewChannels and RdWheels setters do not raise IsUpdated.
            set => _topViewChannels = value;
        }


        private int _displayWidth;
        public int DisplayWidth
        {
            get => _displayWidth;
            set
            {
                _displayWidth = value;
                IsUpdated = true;
            }
        }
        private int _displayHeight;
        public int DisplayHeight
        {
            get => _displayHeight;
            set
            {
                _displayHeight = value;
                IsUpdated = true;
            }
        }

        private ProjectSettings _projectSettings;
        public ProjectSettings ProjectSettings
        {
            get => _projectSettings;
            set
            {
                _projectSettings = value;

                // The order matters here: VirtualChannels is rebuilt from the new settings first,
                // and SelectedChannels is then matched against that fresh list. The IsUpdated
                // assignments also raise the new settings' own flag.
                VirtualChannels = UtilityMethods.SetupChannels(_projectSettings);
                TopViewChannels = UtilityMethods.SetChannelSelection(ProjectSettings?.SelectedChannels, VirtualChannels);
                IsUpdated = true;
            }
        }

        public bool IsUpdated
        {
            // The session counts as changed when either flag is set; for example, with _isUpdated
            // false, setting ProjectSettings.Runs alone makes this return true.
            get => _isUpdated || (ProjectSettings?.IsUpdated ?? false);
            set
            {
                _isUpdated = value;
                // Writing this flag also writes the flag of the current ProjectSettings, so
                // clearing it here clears both.
                if (_projectSettings != null) _projectSettings.IsUpdated = value;
            }
        }

        private IList<RdWheel> _rdWheels;

        public IList<RdWheel> RdWheels
        {
            get => _rdWheels;
            set => _rdWheels = value;
        }

        public IList<Tuple<string, int, string>> Projections { get; set; }

        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public DateTime EndOfLife { get; } = new DateTime(2023, 11, 15);
        public bool IsSetup { get; set; }

        public RdSettings()
        {
            // SystemParameters gives the size in WPF device-independent units, truncated to int.
            // Because these assignments go through the properties, a new instance starts with
            // IsUpdated true.
            DisplayWidth = (int)SystemParameters.PrimaryScreenWidth;
            DisplayHeight = (int)SystemParameters.PrimaryScreenHeight;

            // The backing field is assigned directly, so this does not raise IsUpdated; the list
            // is replaced whenever ProjectSettings is assigned.
            _virtualChannels = new List<VirtualChannel>();

            SetupRdWheels();
            SetupProjections();
            SetVersion();
        }

        /// <summary>
        /// Setup projections from file
        /// </summary>
        private void SetupProjections()
        {
            try
            {
                // The relative path resolves against the process working directory. If the file
                // cannot be opened, the error is logged and Projections stays null; a later error
                // keeps the entries read so far.
                using (StreamReader reader = new StreamReader(@"Resources\epsg.txt"))
                {
                    string line;
                    string comment = "";
                    // For "<1234> +proj=abc <>", group 2 is 1234 and group 3 trims to "+proj=abc".
                    // The greedy .+ stops before the last character that is not an angle bracket,
                    // so a trailing "<>" is left out.
                    string regEx = @"^(<([0-9]+)>)(.+)([^<>])+";
                    Projections = new List<Tuple<string, int, string>>();
                    while ((line = reader.ReadLine()) != null)
                    {

                        if (line.StartsWith("#"))
                        {
                            // A # line becomes the description for every following code line until
                            // the next # line replaces it.
                            comment = line;
                            continue;
                        }

                        Match m = Regex.Match(line, regEx, RegexOptions.IgnoreCase);
                        if (m.Success)
                        {
                            string textId = m.Groups[2].Value.Trim();
                            string projCode = m.Groups[3].Value.Trim();

                            // For example, code 1234 after the line "# Some Grid" gives the label
                            // "1234:Some Grid". int.Parse cannot meet non-digits here, because
                            // group 2 holds only digits.
                            Projections.Add(new Tuple<string, int, string>(textId + ":" + comment.TrimStart(new[] { '#', ' ' }), int.Parse(textId), projCode));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error while parsing EPSG codes");
            }
        }

        private void SetVersion()
        {
            Version = VersionHelper.GetCurrentApplicationVersionString();
        }

        /// <summary>
        /// Save settings to file
        /// </summary>
        public void SaveSettings()
        {
            // A null directory gives a path relative to the working directory. The file is named
            // after the project, for example Site1.yml.
            var path = Path.Combine(WorkingProjectDirectory ?? "", WorkingProjectName + ".yml");

            SaveSettings(path);
            // The copy under application data always uses the same file name and is overwritten on
            // every save. Each call catches its own errors, so a failure in one does not stop the
            // other.
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MIRA Controller", "latest_settings.yml");
            SaveSettings(path);
        }

        /// <summary>
        /// Save settings to given path
        /// </summary>
        /// <param name="path"></param>
        public void SaveSettings(string path)
        {
            try
            {
                // When no settings are loaded, nothing is written and nothing is reported.
                if (path == null || ProjectSettings == null) return;

                ProjectSettings.SaveSettings(path, this.ProjectSettings);

                _logger.Info("Saved settings: " + path);
            }
            catch (Exception e)
            {
                // Errors are sent through the MVVM Light messenger instead of being thrown, so the
                // caller gets no sign of failure from this method.
                Messenger.Default.Send(new MiraControllerErrorMessage() { ErrorMessage = "Could not save settings", Exception = e });
            }
        }

        /// <summary>
        /// Load settings from disk
        /// </summary>
        /// <param name="filePath"></param>
        public void LoadSettings(string filePath)
        {
            // IsSetup stays false while loading and becomes true only after every step succeeds,
            // so an exception leaves it false.
            IsSetup = false;
            // A null path becomes an empty string, which StreamReader rejects with an exception
            // that propagates to the caller.
            ProjectSettings = ProjectSettings.LoadSettings(filePath ?? "");

            if (ProjectSettings == null) throw new ProjectLoadException("Could not load project settings.");

            // Swaths are discovered in WorkingProjectDirectory, so that property must point at the
            // project folder before this call.
            Swaths = CreateSwaths(WorkingProjectDirectory);

            // The highest-numbered swath becomes current; when no swath is found, CurrentSwath is
            // null.
            CurrentSwath = Swaths.Count > 0 ? Swaths.Last().Value : null;

            IsUpdated = true;
            IsSetup = true;
        }

        /// <summary>
        /// Iterate through MIRA project dir to gather info about swaths
        /// </summary>
        /// <param name="projPath"></param>
        /// <returns></returns>
        private SortedList<int, Swath> CreateSwaths(string projPath)
        {
            if (projPath == null) return null;

            var swaths = new SortedList<int, Swath>();

            
            // Matches swath files such as Site1_003.yml; the project file Site1.yml has no
            // three-digit suffix and is skipped.
            var reg = new Regex(@"_\d\d\d.yml");

            foreach (var file in Directory.GetFiles(projPath, "*.yml").Where(path => reg.IsMatch(path)).ToList())
            {
                // All files that share the swath file's base name, for example Site1_003*.*, make
                // up one swath and are passed together to Swath.CreateSwath.
                var filesInSwath = Directory.EnumerateFiles(projPath, Path.GetFileNameWithoutExtension(file) + "*.*").ToList();

                var swath = Swath.CreateSwath(filesInSwath);
                if (swath != null)
                {
                    // SortedList.Add throws on a duplicate SwathId, and that exception ends the
                    // whole load.
                    swaths.Add(swath.SwathId, swath);
                }
            }

            return swaths;
        }

        public bool AddSwath()
        {
            // The new id is one past the highest key, or 1 when the list is empty. Keys 1, 2 and 5
            // give 6, so gaps left by deletions are not reused.
            var id = Swaths.Any() ? Swaths.OrderByDescending(x => x.Key).First().Key + 1 : 1;

            // Geometry is taken only from the selected virtual channels and then has the GPS
            // offsets subtracted; a transmitter X of 0.5 with a GPS X offset of 0.2 becomes 0.3.
            UtilityMethods.GetGeometries(VirtualChannels.Where(x=>x.ChannelSelected).ToList(), out Geometry txGeometry, out Geometry rxGeometry);
            var offset = new Geometry(ProjectSettings.GpsXOffset, ProjectSettings.GpsYOffset);

            txGeometry.XOffset -= offset.XOffset;
            txGeometry.YOffset -= offset.YOffset;
            rxGeometry.XOffset -= offset.XOffset;
            rxGeometry.YOffset -= offset.YOffset;


            // The id is padded to three digits, so 7 gives Site1_007.yml, the form that
            // CreateSwath finds on the next load; ids above 999 give four digits. The current
            // settings are written to this file at once.
            var yml = Path.Combine(_workingProjectDirectory, WorkingProjectName + "_" + id.ToString().PadLeft(3, '0') + ".yml");
            ProjectSettings.SaveSettings(yml, _projectSettings);
            
            // These paths are only built here and handed to the new Swath.
            var pos = Path.Combine(_workingProjectDirectory, WorkingProjectName + "_" + id.ToString().PadLeft(3, '0') + ".mpos");
            var cor = Path.Combine(_workingProjectDirectory, WorkingProjectName + "_" + id.ToString().PadLeft(3, '0') + ".mcor");
            var tts = Path.Combine(_workingProjectDirectory, WorkingProjectName + "_" + id.ToString().PadLeft(3, '0') + ".mtts");

            var swath = new Swath(id, txGeometry, rxGeometry, yml, pos, cor, tts);
            
            // Setting CurrentSwath through its property makes the new swath current and marks the
            // session as changed.
            Swaths.Add(id, swath);
            CurrentSwath = swath;

            return true;
        }

        /// <summary>
        /// Delete given swath and associated files
        /// </summary>
        /// <param name="swathId"></param>
        /// <returns></returns>
        public bool DeleteSwath(int swathId)
        {
            var success = false;

            try
            {
                // An unknown id throws KeyNotFoundException, which is caught below, so the method
                // returns false and deletes nothing.
                var swathDelete = Swaths[swathId];

                // A file is deleted only when the swath references it. If a deletion throws part
                // way through, the earlier files are already gone and the swath remains in Swaths.
                if (swathDelete.CorFile != null) File.Delete(swathDelete.CorFile.FullName);
                if (swathDelete.PosFile != null) File.Delete(swathDelete.PosFile.FullName);
                if (swathDelete.ProjFile != null) File.Delete(swathDelete.ProjFile.FullName);
                if (swathDelete.TimeStampFile != null) File.Delete(swathDelete.TimeStampFile.FullName);

                // rdFiles holds a pair of files per channel, and both members of each pair are
                // deleted.
                foreach (var channelFiles in swathDelete.rdFiles)
                {
                    if (channelFiles.Value.Item1 != null) File.Delete(channelFiles.Value.Item1.FullName);
                    if (channelFiles.Value.Item2 != null) File.Delete(channelFiles.Value.Item2.FullName);
                }

                Swaths.Remove(swathId);
                //only if displayed
                if (swathId == CurrentSwath.SwathId)
                {
                    // When the displayed swath is removed, the highest remaining one becomes
                    // current. With none left, LastOrDefault yields a default pair and
                    // CurrentSwath becomes null.
                    CurrentSwath = Swaths.LastOrDefault().Value;
                }

                success = true;
            }
            catch (Exception ex)
            {
                _logger.Error($"Could not delete swath '{swathId}': {ex.Message}");
            }

            return success;
        }

        /// <summary>
        /// Find the last swath in project dir
        /// </summary>
        /// <returns></returns>
        private int LastSwathInProject()
        {
            var lastSwath = 0;

            
            // The three digits between underscores are taken from the first match;
            // Site1_012_R1.dat gives 12. The largest number found is returned, or 0 when nothing
            // matches.
            foreach (var filePath in Directory.EnumerateFiles(WorkingProjectDirectory, WorkingProjectName + "_*_*.*"))
            {
                var reg = new Regex(@"(?<=_)\d\d\d(?=_)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
                var match = reg.Matches(filePath);
                if (match.Count > 0)
                {
                    
                    var swathNumber = int.Parse(match[0].Value);
                    if (swathNumber > lastSwath)
                    {
                        lastSwath = swathNumber;
                    }
                }
            }

            return lastSwath;
        }

        /// <summary>
        /// Load RD present wheels from the properties file
        /// </summary>
        private void SetupRdWheels()
        {
            // The RdWheels setter does not raise IsUpdated, so loading the wheels does not mark
            // the session as changed.
            RdWheels = Properties.Settings.Default.RdWheels;
        }

    }
}
