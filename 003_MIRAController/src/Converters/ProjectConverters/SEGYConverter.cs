/*
 * Converts each swath of a project folder into its own SEG-Y file. Optionally, every profile first
 * passes through background removal and linear gain taken from the current profile view model.
 * Swath header YAML files are read one at a time through shared settings and position accessors,
 * and each becomes a swath object that the SEGY writer converts. A failure in one swath is logged
 * and recorded without stopping the rest. The outcome goes back through ref parameters as two
 * flags and a summary string of swath numbers.
 */
using GalaSoft.MvvmLight.Ioc;
using GalsaTro.OBNEVAN.Files;
using GalsaTro.OBNEVAN.Files.Data.Positioning;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalsaTro.OBNEVAN.Files.Data.Profile;
using GalsaTro.OBNEVAN.Files.Data.Swath;
using GalsaTro.OBNEVAN.Files.Data.Trace;
using GalsaTro.OBNEVAN.Files.MIRAsoftHDR;
using GalsaTro.OBNEVAN.Files.RAD;
using GalsaTro.OBNEVAN.Files.Settings;
using GalsaTro.OBNEVAN.Files.Utils;
using MIRAController.Services;
using MIRAController.Services.VisionProcessing;
using MIRAController.ViewModels;

namespace MIRAController.Converters.ProjectConverters
{
    public class SEGYConverter : IProjectConverter
    {
        private Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// This overload converts the raw data with gain and background filtering turned off.
        /// </summary>
        public void ConvertProject(string fromProjectPath, string toProjectPath, ref string strSwathConversionInfo,
            ref int swathsSuccess, ref int swathsFailed, ref string strSubParts, bool usePositioning = true)
        {
            ConvertProject(fromProjectPath, toProjectPath, ref strSwathConversionInfo, ref swathsSuccess, ref swathsFailed, ref strSubParts, false, usePositioning);
        }

        /// <summary>
        /// Converts a given project path to segy.
        /// </summary>
        /// <param name="fromProjectPath">The project path which should be converted.</param>
        /// <param name="toProjectPath">The output path of the converted data.</param>
        /// <param name="strSwathConversionInfo">Information about the conversion success sucess or fail.</param>
        /// <param name="swathsSuccess">Describes if a swath has successfully been converted.</param>
        /// <param name="swathsFailed">Describes if a swath has failed.</param>
        /// <param name="strSubParts">Not yet in use.</param>
        /// <param name="useGainAndBackgroundFilter">true to apply the current gain and background filter</param>
        /// <param name="usePositioning">Not yet in use.</param>
        public void ConvertProject(string fromProjectPath, string toProjectPath, ref string strSwathConversionInfo,
            ref int swathsSuccess, ref int swathsFailed, ref string strSubParts, bool useGainAndBackgroundFilter, bool usePositioning = true)
        {
            // The success and failure values act as 0/1 flags, not counts. They are reset here so
            // that a value passed in by the caller does not carry over.
            swathsSuccess = 0;
            swathsFailed = 0;
            strSubParts = "";

            if (!Directory.Exists(toProjectPath))
            {
                Directory.CreateDirectory(toProjectPath);
            }

            // These accessors are created once and shared by every swath in the loop.
            SettingsAccessor<RADFile> rad = new SettingsAccessor<RADFile>();
            SettingsAccessor<MIRAsoftHDRSettings> hdr = new SettingsAccessor<MIRAsoftHDRSettings>();

            // EndsWith is case-sensitive, so a file ending in .YML is not picked up.
            var files = Directory.EnumerateFiles(fromProjectPath).Where(x => x.EndsWith(".yml"));

            var positionAccessor = new PositionAccessor();
            var miraTraceTimeAccessor = new MiraHdrTraceTimeAccessor();

            List<int> successList = new List<int>();
            List<int> errorList = new List<int>();
            foreach (var file in files)
            {
                var fileName = Path.GetFileName(file);
                try
                {
                    // Only swath headers "<project>_*.yml" are taken; the project's own settings
                    // file is skipped and counts as neither success nor failure.
                    if (fileName.StartsWith(Path.GetFileName(fromProjectPath) + "_"))
                    {
                        var hdrSettings = hdr.ReadFile(file, false);
                        MiraHdrSwath<int> swath = null;

                        // Both branches build the swath the same way; only the filtered branch
                        // replaces its profiles before export.
                        if (useGainAndBackgroundFilter)
                        {
                            swath = new GalsaTro.OBNEVAN.Files.Data.Swath.MiraHdrSwath<int>(hdrSettings, hdr, positionAccessor, miraTraceTimeAccessor);

                            var profiles = swath.GetProfiles();
                            var filteredProfiles = CreateProfileDictonaryAndFilter(profiles);

                            swath.SetProfiles(filteredProfiles);
                        }
                        else
                        {
                            swath = new GalsaTro.OBNEVAN.Files.Data.Swath.MiraHdrSwath<int>(hdrSettings, hdr, positionAccessor, miraTraceTimeAccessor);
                        }

                        // The output keeps the header's file name with .sgy in place of .yml, is
                        // read as RD7 data and uses UTM coordinates.
                        var options = new SEGYOptions()
                        {
                            OutputFilePath = Path.Combine(toProjectPath, fileName.Replace(".yml", ".sgy")),
                            RdType = RdFileType.Rd7,
                            UseUTMCoordinates = true
                        };

                        var segy = new SEGY<int>(options, rad);
                        segy.ConvertSwath(swath);
                        // This is set to 1 rather than incremented, so it only records that at
                        // least one swath succeeded.
                        swathsSuccess = 1;

                        var swathNumber = FileNameHelper.GetSwathNumber(fileName);
                        successList.Add((int)swathNumber);
                        _logger.Info($"Converted swath {swathNumber}.");
                    }
                }
                catch (Exception ex)
                {
                    // The swath number is parsed again because the one in the try block is out of
                    // scope here. Failures in the header read, filtering or export all land in
                    // this block.
                    var swathNumber = FileNameHelper.GetSwathNumber(fileName);
                    swathsFailed = 1;
                    errorList.Add((int) swathNumber);
                    _logger.Error($"Failure while converting swath {swathNumber}: {ex.Message}, {ex}");
                }
            }

            // The summary is written only when at least one swath succeeded. When every swath
            // failed or none was found, strSwathConversionInfo keeps the caller's value.
            if(swathsSuccess == 1)
            {
                if(swathsFailed == 0)
                {
                    strSwathConversionInfo = "Successfully converted (all) swaths [" + string.Join(",", successList) + "]\n";
                }
                else
                {
                    strSwathConversionInfo = "Successfully converted swaths [" + string.Join(",", successList) + "]. Failed converting swats [" + string.Join(",", errorList) + "]\n";
                }
            }
        }

        #region Filter

        /// <summary>
        /// Filters with the gain and background-removal switch currently set on the
        /// ProfileViewModel from the SimpleIoc container, so the exported data follow the UI
        /// settings at call time. When enabled, background removal runs before the gain, and the
        /// gain is applied to every profile. Profiles are keyed by ProfileNumber, and a duplicate
        /// number makes Dictionary.Add throw, which fails the whole swath in the caller.
        /// </summary>
        private IDictionary<uint, Profile<int>> CreateProfileDictonaryAndFilter(IList<Profile<int>> profiles)
        {
            var newProfiles = new Dictionary<uint, Profile<int>>();

            LinearGain linearGain = new LinearGain();
            BackgroundRemoval backgroundRemoval = new BackgroundRemoval(500);
            var profileViewModel = SimpleIoc.Default.GetInstance<ProfileViewModel>();
            var gain = profileViewModel.Gain;
            var backgroundRemovalEnabled = profileViewModel._backgroundRemovalEnabled;

            foreach (var profile in profiles)
            {
                if (backgroundRemovalEnabled == true)
                {
                    backgroundRemoval.Filter(profile);
                }

                linearGain.Filter(profile, gain, 0);
                newProfiles.Add(profile.ProfileNumber, profile);
            }

            return newProfiles;
        }

        #endregion
    }
}
