using System.IO;
using System.Linq;
using MIRAController.Tests.Core;
using MIRAController.ViewModels;
using Xunit;

namespace MIRAController.Tests.ViewModels
{
    /// <summary>
    /// The projects page: the project list in the chosen sort column and direction.
    /// </summary>
    public class ProjectsViewModelTests
    {
        [Fact]
        public void SortingByNameStartsDescendingLikeEveryOtherColumn()
        {
            using (var place = new ProjectPlace())
            {
                foreach (var name in new[] { "North", "South" })
                {
                    Directory.CreateDirectory(Path.Combine(place.Projects, name));
                    ProjectPlace.WriteSettings(Path.Combine(place.Projects, name, name + ".yml"), 512);
                }
                var page = new ProjectsViewModel(place.Settings, place.Service, null);
                page.Setup();

                page.SortByNameCommand.Execute(null);

                Assert.True(page.IsDescending);
                // (names are cut at the last backslash, so they come as paths off Windows)
                Assert.Equal(new[] { "South", "North" }, page.FilteredProjects.Select(p => Path.GetFileName(p.ProjectName)));
                page.SortByNameCommand.Execute(null);
                Assert.Equal(new[] { "North", "South" }, page.FilteredProjects.Select(p => Path.GetFileName(p.ProjectName)));
            }
        }
    }
}
