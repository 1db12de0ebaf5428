/*
 * Returns migrated project settings from the current ones, alongside a settable NrOfProperties
 * count.
 */
using MIRAController.Models.Settings;

namespace MIRAController.Services
{
    public interface IProjectFileVersionMigrator
    {
        ProjectSettings Migrate(ProjectSettings currentProjectsettings);
        int NrOfProperties { get; set; }
    }
}
