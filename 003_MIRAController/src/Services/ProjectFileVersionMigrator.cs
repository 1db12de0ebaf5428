/*
 * Brings a project settings file up to the newest ProjectFileVersion by loading it, checking its
 * stored version, running one migrator per missing version step and saving the result over the
 * original file. The migrator list is indexed by source version: entry 0 turns an unversioned file
 * into version 1, and entry 1 turns version 1 into version 2. Versions above the newest, or
 * numbers that are not enum values, raise ProjectMigrationException with an error code. Files
 * already at the newest version are returned from without being written.
 */
using MIRAController.Exceptions;
using MIRAController.Models.Settings;
using MIRAController.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MIRAController.Services
{
    /// <summary>
    /// Static class responsible for migrating project file versions
    /// </summary>
    public static class ProjectFileVersionMigrator
    {
        /// <summary>
        /// Expected property counts per file version; each migrator reports the count of the
        /// version it produces through NrOfProperties.
        /// </summary>
        public const int NR_OF_PROPERTIES_FOR_VERSION_0 = 23;
        public const int NR_OF_PROPERTIES_FOR_VERSION_1 = 32;
        public const int NR_OF_PROPERTIES_FOR_VERSION_2 = 34;
        /// <summary>
        /// The list position must equal the version a migrator starts from, because
        /// MigrateProjectFileIfOld indexes it with the file's version. A new enum value with no
        /// migrator appended at the matching position would index past the end of the list.
        /// </summary>
        public static readonly List<IProjectFileVersionMigrator> versionMigrators = new List<IProjectFileVersionMigrator> {
            new UnVersionedMigrator(),
            new VersionOneMigrator()
        };

        public enum ProjectFileVersion
        {
            UnVersioned = 0,
            VersionOne = 1,
            VersionTwo = 2
        }

        public static ProjectFileVersion GetLatestVersion()
        {
            // Casts every enum value to int and takes the largest; with 0, 1 and 2 this returns
            // VersionTwo, so adding an enum value raises the target version automatically.
            return (ProjectFileVersion) Enum.GetValues(typeof(ProjectFileVersion)).Cast<ProjectFileVersion>().Select((e) => (int) e).ToArray().Max();
        }

        public static void MigrateProjectFileIfOld(string filePath)
        {
            // Load settings at filepath into ProjectSettings 
            ProjectSettings settings = ProjectSettings.LoadSettings(filePath);
            int projectFileVersion = settings.ProjectFileVersion;

            // Tested before IsDefined so that a higher number such as 3 is reported as
            // NewerVersion rather than UnknownVersion; a negative value fails only the IsDefined
            // check.
            if (projectFileVersion > (int) GetLatestVersion())
            {
                throw new ProjectMigrationException("Project file was created by a newer version of MIRA Controller") {ErrorCode = ProjectMigrationException.MigrationErrorCode.NewerVersion};
            }

            if (!Enum.IsDefined(typeof(ProjectFileVersion), projectFileVersion))
            {
                throw new ProjectMigrationException("No version migrator exist for the selected file. Invalid value for ProjectFileVersion enum.") {ErrorCode = ProjectMigrationException.MigrationErrorCode.UnknownVersion};
            }

            // Already current: the file is left untouched, not even re-saved.
            if (projectFileVersion ==  (int) GetLatestVersion())
            {
                return;
            }

            // Each migrator takes the settings one version on, up to the latest. The migrated
            // settings overwrite the file at filePath.
            ProjectSettings migratedSettings = settings;
            // Example: a version 0 file runs versionMigrators[0] and then [1], ending at version
            // 2; a version 1 file runs only [1].
            for (int version = projectFileVersion; version < (int) GetLatestVersion(); version++)
                migratedSettings = versionMigrators[version].Migrate(migratedSettings);
            ProjectSettings.SaveSettings(filePath, migratedSettings);
        }
    
        public class UnVersionedMigrator : IProjectFileVersionMigrator
        {
            /// <summary>
            /// Reports the property count of the version this migrator outputs; assignments are
            /// ignored.
            /// </summary>
            public int NrOfProperties
            {
                get => NR_OF_PROPERTIES_FOR_VERSION_1;
                set { }
            }

            /// <summary>
            /// Mutates and returns the same instance it receives rather than a copy.
            /// </summary>
            public ProjectSettings Migrate(ProjectSettings currentProjectsettings)
            {
                // Change projectfileversion first, so that future migrators can work off of latest value
                currentProjectsettings.ProjectFileVersion = 1;

                // Set tx in front based on hardcoded values
                currentProjectsettings.TxInFront = true;

                // settings is the same object as currentProjectsettings, so the writes below
                // change the caller's instance too.
                ProjectSettings settings = currentProjectsettings;
                // Set the hardcoded properties to settings
                settings.CarrierImageSettings.FileName = "carrier_image_mira_hdr.png";
                // Fixed carrier image values written into every file migrated from the unversioned
                // format.
                settings.CarrierImageSettings.PixelsPerMeter = 1017;
                settings.CarrierImageSettings.GPSPosFromCenterX = 810;
                settings.CarrierImageSettings.GPSPosFromCenterY = -225;
                settings.CarrierImageSettings.GpsXDirection = CarrierImageSettings.GpsXDirections.LEFT;
                settings.CarrierImageSettings.GpsYDirection = CarrierImageSettings.GpsYDirections.DOWN;
                settings.CarrierImageSettings.Scale = 0.15f;
                settings.OriginTemplate = "MIRA HDR";
                return settings;
            }
        }

        public class VersionOneMigrator : IProjectFileVersionMigrator
        {
            public int NrOfProperties
            {
                get => NR_OF_PROPERTIES_FOR_VERSION_2;
                set { }
            }

            public ProjectSettings Migrate(ProjectSettings currentProjectsettings)
            {
                // Stamps the running application's version and starts an empty firmware version
                // list for files coming from version 1.
                currentProjectsettings.ProjectFileVersion = 2;
                currentProjectsettings.MIRAControllerVersion = VersionHelper.GetCurrentApplicationVersionString();
                currentProjectsettings.SystemFirmwareVersions = new List<FirmwareVersion>();

                return currentProjectsettings;
            }
        }
    }
}
