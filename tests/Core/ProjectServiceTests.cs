/*
 * Drives ProjectService through ProjectPlace in the way the project pages and the new-project
 * dialog do. It creates projects from a template or from the latest saved settings, opens and
 * migrates an old project file, lists projects with their swath counts and deletes them, and
 * saves, overwrites, uses and deletes user templates. It also builds a project from the shipped
 * MIRA HDR template. Each test gets its own ProjectPlace, so folders, templates and the messenger
 * registration are set up and torn down per test. Results are checked on disk, in the
 * OpenedProject state and in the collected change notifications.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MIRAController.Models;
using MIRAController.Models.Settings;
using MIRAController.Services;
using MIRAController.Utils;
using Xunit;

namespace MIRAController.Tests.Core
{
    /// <summary>
    /// Projects as the project pages and the new-project dialog handle them through ProjectService.
    /// </summary>
    public class ProjectServiceTests
    {
        /// <summary>
        /// Reads the plan of the project in folder through a repository that has no open project,
        /// so the result reflects what was written to disk.
        /// </summary>
        private static ProjectPlan Plan(string folder) => new ProjectPlanRepository(null).GetOrCreateProjectPlan(new Project { Path = Path.Combine(folder, "x.yml") });

        [Fact]
        public void NewProjectIsMadeFromATemplateOrFromTheLatestSettings()
        {
            using (var place = new ProjectPlace())
            {
                // Templates have to be loaded before NewProject can find one by name.
                place.Service.SetupProjectTemplates();
                Assert.Contains(place.StandardTemplate, place.Service.StandardProjectTemplates.Select(t => t.ProjectName));
                var siteA = Path.Combine(place.Projects, "Site A");

                // Creates the folder, writes Site A.yml named after the folder and opens it as the
                // current project. The 384 samples come from the template that ProjectPlace wrote.
                place.Service.NewProject(place.StandardTemplate, siteA);

                Assert.Equal(384, ProjectSettings.LoadSettings(Path.Combine(siteA, "Site A.yml")).Samples);
                Assert.Equal((siteA, 384), (place.Settings.WorkingProjectDirectory, place.Settings.ProjectSettings.Samples));
                // Single() requires that creating the project sends exactly one change, flagged as
                // both set up and newly created.
                var change = place.Changes.Single();
                Assert.Equal((true, true, siteA), (change.IsProjectSetup, change.IsNewlyCreatedProject, change.ProjectPath));
                // The first project made from a template gets the default application area.
                Assert.Equal(Constants.ApplicationAreaNames.UtilityLocating, Plan(siteA).ApplicationArea);

                var plan = Plan(siteA);
                plan.ApplicationArea = "Archaeology";
                new ProjectPlanRepository(place.Settings).SaveForCurrentProject(plan);
                // Once latest_settings.yml exists in the application data folder, the next
                // SetupProjectTemplates lists it first under the name Latest settings.
                ProjectPlace.WriteSettings(Path.Combine(place.AppData, "latest_settings.yml"), 256);
                place.Service.SetupProjectTemplates();
                Assert.Equal("Latest settings", place.Service.StandardProjectTemplates.First().ProjectName);
                var siteB = Path.Combine(place.Projects, "Site B");

                place.Service.NewProject("Latest settings", siteB);

                Assert.Equal(256, ProjectSettings.LoadSettings(Path.Combine(siteB, "Site B.yml")).Samples);
                Assert.Equal(siteB, place.Changes.Last().ProjectPath);
                // the application area is taken over from the project made before
                Assert.Equal("Archaeology", Plan(siteB).ApplicationArea);

                // An unknown template name sends a change that is not set up and leaves Site B as
                // the open project.
                place.Service.NewProject("No such template", Path.Combine(place.Projects, "Site C"));
                Assert.False(place.Changes.Last().IsProjectSetup);
                Assert.Equal(siteB, place.Settings.WorkingProjectDirectory);
            }
        }

        [Fact]
        public async Task OpeningAnOlderProjectBringsItUpToDate()
        {
            using (var place = new ProjectPlace())
            {
                var old = Path.Combine(place.Projects, "Old", "Old.yml");
                Directory.CreateDirectory(Path.GetDirectoryName(old));
                // Version 0 is far enough behind that the migrator has to raise it to the latest
                // version.
                ProjectPlace.WriteSettings(old, 512, version: 0);

                // OpenProject migrates the file and then loads it as the open project.
                Assert.True(await place.Service.OpenProject(old));

                Assert.Equal(Path.GetDirectoryName(old), place.Settings.WorkingProjectDirectory);
                var settings = place.Settings.ProjectSettings;
                // The version is raised to the latest while the sample count already in the file
                // is kept.
                Assert.Equal(((int)ProjectFileVersionMigrator.GetLatestVersion(), 512), (settings.ProjectFileVersion, settings.Samples));
                // what each version added
                Assert.Equal((true, "MIRA HDR", "carrier_image_mira_hdr.png"), (settings.TxInFront, settings.OriginTemplate, settings.CarrierImageSettings.FileName));
                // The stored program version becomes the running one, and the firmware version
                // list starts empty.
                Assert.Equal(VersionHelper.GetCurrentApplicationVersionString(), settings.MIRAControllerVersion);
                Assert.Empty(settings.SystemFirmwareVersions);

                // a file at the latest version is left as it is
                var written = File.ReadAllText(old);
                // Reopening compares the whole file text, so a file already at the latest version
                // must not be rewritten at all.
                Assert.True(await place.Service.OpenProject(old));
                Assert.Equal(written, File.ReadAllText(old));
            }
        }

        [Fact]
        public void ProjectsAreListedWithTheirSwathsAndDeletedWithTheirFolder()
        {
            using (var place = new ProjectPlace())
            {
                // North has no swath files, while South gets two files named after the project
                // with _001 and _002, which are counted as swaths. A folder without a settings
                // file is not listed.
                foreach (var name in new[] { "North", "South" })
                {
                    Directory.CreateDirectory(Path.Combine(place.Projects, name));
                    ProjectPlace.WriteSettings(Path.Combine(place.Projects, name, name + ".yml"), 512);
                }
                ProjectPlace.WriteSettings(Path.Combine(place.Projects, "South", "South_001.yml"), 512);
                ProjectPlace.WriteSettings(Path.Combine(place.Projects, "South", "South_002.yml"), 512);
                Directory.CreateDirectory(Path.Combine(place.Projects, "not a project"));

                // Sorting by path makes the order independent of how the file system lists
                // folders.
                var projects = place.Service.GetAllProjects().OrderBy(p => p.Path).ToList();

                // (names are cut at the last backslash, so they come as paths off Windows)
                Assert.Equal(new[] { ("North", 0), ("South", 2) }, projects.Select(p => (Path.GetFileName(p.ProjectName), p.SwathCount)));
                // South's Path is its main settings file, not one of the swath files.
                var south = projects[1];
                Assert.Equal(Path.Combine(place.Projects, "South", "South.yml"), south.Path);

                // Deleting removes the whole project folder, and a second delete of the same path
                // reports false.
                Assert.True(place.Service.DeleteProject(south.Path));

                Assert.False(Directory.Exists(Path.Combine(place.Projects, "South")));
                Assert.Equal("North", Path.GetFileName(place.Service.GetAllProjects().Single().ProjectName));
                Assert.False(place.Service.DeleteProject(south.Path));
            }
        }

        [Fact]
        public void ProjectIsSavedAsATemplateThatCanBeOverwrittenUsedAndDeleted()
        {
            using (var place = new ProjectPlace())
            {
                var north = Path.Combine(place.Projects, "North", "North.yml");
                var south = Path.Combine(place.Projects, "South", "South.yml");
                Directory.CreateDirectory(Path.GetDirectoryName(north));
                Directory.CreateDirectory(Path.GetDirectoryName(south));
                ProjectPlace.WriteSettings(north, 512);
                ProjectPlace.WriteSettings(south, 1024);
                place.Service.SetupProjectTemplates();
                var template = Path.Combine(place.AppData, "Mine.yml");

                // Saving copies the project's settings into AppData as Mine.yml. A second save
                // under the same name is refused and leaves the first copy with 512 samples.
                Assert.Equal(ProjectService.SaveTemplateResults.OK, place.Service.SaveProjectTemplate(north, "Mine"));
                Assert.Equal(ProjectService.SaveTemplateResults.FileAlreadyExists, place.Service.SaveProjectTemplate(south, "Mine"));
                Assert.Equal(512, ProjectSettings.LoadSettings(template).Samples);
                Assert.Equal(template, place.Service.UserProjectTemplates.Single(t => t.ProjectName == "Mine").Path);
                // OverWriteTemplate replaces the stored copy with South's 1024 samples, which a
                // new project made from Mine then takes.
                place.Service.OverWriteTemplate(south, "Mine");
                Assert.Equal(1024, ProjectSettings.LoadSettings(template).Samples);
                var west = Path.Combine(place.Projects, "West");
                place.Service.NewProject("Mine", west);
                Assert.Equal(1024, ProjectSettings.LoadSettings(Path.Combine(west, "West.yml")).Samples);

                // a template saved earlier is listed again when the program starts
                place.Service.SetupProjectTemplates();
                // The name is compared by file name because ProjectName may carry folder parts
                // after a reload. DeleteTemplate is given the name exactly as listed.
                var mine = place.Service.UserProjectTemplates.Single(t => Path.GetFileName(t.ProjectName) == "Mine");
                place.Service.DeleteTemplate(mine.ProjectName);

                // The file is gone, and the template stays off the list both straight away and
                // after the templates are loaded again from disk.
                Assert.False(File.Exists(template));
                Assert.DoesNotContain(place.Service.UserProjectTemplates, t => t.Path == template);
                place.Service.SetupProjectTemplates();
                Assert.DoesNotContain(place.Service.UserProjectTemplates, t => t.Path == template);
            }
        }

        [Fact]
        public void ProjectFromTheShippedTemplateGivesTheReceiverRunsAndTimeWindow()
        {
            using (var place = new ProjectPlace())
            {
                // MIRA HDR is the template shipped in Resources\Templates beside the program,
                // loaded here together with the test's own template.
                place.Service.SetupProjectTemplates();
                var site = Path.Combine(place.Projects, "Site H");

                place.Service.NewProject("MIRA HDR", site);

                // Runs must equal the sampling frequency divided by the frequency as a byte, and
                // Convert.ToByte throws if that quotient is above 255. For the time window, 512
                // samples ÷ 5.12 samples per ns = 100 ns, compared to six decimals.
                var settings = place.Settings.ProjectSettings;
                // runs as the receiver settings are sent (MainWindowViewModel, AntennaViewModel)
                Assert.Equal(settings.Runs, Convert.ToByte(settings.SamplingFrequency / settings.Frequency));
                // 512 samples at 5120 MHz: the .RAD time window in ns
                Assert.Equal(100, UtilityMethods.SetupChannels(settings).First().ChannelSettings.TimeWindow, 6);
            }
        }
    }
}
