/*
 * Covers three kinds of file kept with a project. ProjectFileVersionMigrator must refuse a
 * settings file whose version is newer than it knows, or not known at all, with a matching error
 * code, and leave the file text unchanged. ProjectPlanRepository creates an empty plan, saves it
 * and writes a plain-text summary beside it. PersistentCache keeps a value in a JSON file in the
 * temp folder, so a new cache with the same prefix reads what another instance stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using MIRAController.Exceptions;
using MIRAController.Models;
using MIRAController.Models.Settings;
using MIRAController.Services;
using MIRAController.Tests.Files;
using MIRAController.Tests.Mira;
using Xunit;

namespace MIRAController.Tests.Core
{
    /// <summary>
    /// The files kept beside a project: its settings file of a version the program does not know,
    /// the project plan, and the persistent cache.
    /// </summary>
    public class ProjectFileTests
    {
        [Theory]
        [InlineData(3, ProjectMigrationException.MigrationErrorCode.NewerVersion)]
        [InlineData(-1, ProjectMigrationException.MigrationErrorCode.UnknownVersion)]
        public void ProjectFileOfAnUnknownVersionIsRefusedUntouched(int version, ProjectMigrationException.MigrationErrorCode expected)
        {
            using (var project = new TestProject())
            {
                var path = Path.Combine(project.WorkingProjectDirectory, "Field.yml");
                SwathFolder.WriteYaml(path, new Dictionary<string, object> { { "PROJECT FILE VERSION", version }, { "SAMPLES", 512 } });
                // The text is kept so it can be compared after the refused migration; any rewrite,
                // even one with the same values, would fail the last assertion.
                var written = File.ReadAllText(path);

                // Version 3 is reported as newer and -1 as unknown. Both must throw rather than
                // rewrite the file.
                var refused = Assert.Throws<ProjectMigrationException>(() => ProjectFileVersionMigrator.MigrateProjectFileIfOld(path));

                Assert.Equal(expected, refused.ErrorCode);
                Assert.Equal(written, File.ReadAllText(path));
            }
        }

        [Fact]
        public void ProjectPlanIsCreatedSavedAndReadBackWithItsTextAnnotation()
        {
            using (var project = new TestProject())
            {
                var repository = new ProjectPlanRepository(project);
                var plan = repository.GetOrCreatePlanForCurrentProject();
                // A fresh plan has all three fields empty, not null.
                Assert.Equal(("", "", ""), (plan.Notes, plan.Date, plan.ApplicationArea));

                plan.Notes = "Pipes\nunder the road";
                plan.Date = "2024-05-06";
                plan.ApplicationArea = "Utilities";
                repository.SaveForCurrentProject(plan);

                // A new Project pointing at the same project file must still find the saved plan,
                // so the save has to have reached disk and not only an in-memory copy.
                var read = repository.GetOrCreateProjectPlan(new Project { Path = Path.Combine(project.WorkingProjectDirectory, "Field.yml") });
                Assert.Equal((plan.Notes, plan.Date, plan.ApplicationArea), (read.Notes, read.Date, read.ApplicationArea));
                Assert.Equal(plan.Notes, repository.GetOrCreatePlanForCurrentProject().Notes);
                // The text annotation is written by the time the save returns.
                var text = Path.Combine(project.WorkingProjectDirectory, "projectplan.text");
                // The text holds the project name Field and then each heading on its own line
                // followed by its value, with a blank line between sections. The newline inside
                // the notes is written as is.
                var expected = "Project:\nField\n\nApplication area:\nUtilities\n\nDate:\n2024-05-06\n\nNotes:\nPipes\nunder the road\n";
                Assert.Equal(expected, File.ReadAllText(text));
            }
        }

        /// <summary>
        /// Value stored in the cache: a double, a string containing a newline and a bool, so each
        /// type has to survive the JSON round trip.
        /// </summary>
        private class WindowDimensions
        {
            public double Width { get; set; }
            public string Screen { get; set; }
            public bool IsMaximized { get; set; }
        }

        [Fact]
        public async Task CachedEntryOutlivesTheCacheThatStoredIt()
        {
            // A random prefix keeps this cache file apart from the program's own and from other
            // runs. The file name is the prefix, then miracontroller.cache., the key and .json.
            var prefix = Guid.NewGuid().ToString("N") + ".";
            var file = Path.Combine(Path.GetTempPath(), prefix + "miracontroller.cache.ClosingWindowDimensions.json");
            try
            {
                // Nothing is stored yet, so the missing file gives null rather than an exception.
                Assert.Null(await new PersistentCache(prefix).GetAsync<WindowDimensions>("ClosingWindowDimensions"));

                await new PersistentCache(prefix).SetAsync("ClosingWindowDimensions", new WindowDimensions { Width = 1280.5, Screen = "left\nof two", IsMaximized = true });

                Assert.True(File.Exists(file));
                // Each step uses a new PersistentCache, so the value can only have come from the
                // file.
                var read = await new PersistentCache(prefix).GetAsync<WindowDimensions>("ClosingWindowDimensions");
                Assert.Equal((1280.5, "left\nof two", true), (read.Width, read.Screen, read.IsMaximized));
            }
            finally
            {
                // The file is removed even when an assertion fails, because it sits in the shared
                // temp folder.
                File.Delete(file);
            }
        }
    }
}
