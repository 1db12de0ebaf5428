/*
 * Maps each workflow tab to its position in the tab strip and to the view-model type behind it,
 * and uses the order of the Views list as the tab index. Lookups work by enum value, by enum name
 * as a string, or by the string Tag of a WPF TabItem. IsVisibleInMainMenu checks names against a
 * fixed exclusion list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using MIRAController.ViewModels;

namespace MIRAController.Utils.Navigation
{
    public static class WorkflowTabs
    {
        public enum TabView
        {
            Start,
            Plan,
            Prepare,
            Settings,
            Measurement,
            Export,
        }

        /// <summary>
        /// List order is the tab index: Start is 0, Plan 1, Prepare 2, Settings 3, Measurement 4,
        /// Export 5. Reordering these entries changes every index returned below.
        /// </summary>
        private static readonly IEnumerable<Tuple<TabView, Type>> Views = new List<Tuple<TabView, Type>>
        {
            new Tuple<TabView, Type>(TabView.Start, typeof(HomeViewModel)),
            new Tuple<TabView, Type>(TabView.Plan, typeof(PlanViewModel)),
            new Tuple<TabView, Type>(TabView.Prepare, typeof(PrepareViewModel)),
            new Tuple<TabView, Type>(TabView.Settings, typeof(SettingsViewModel)),
            new Tuple<TabView, Type>(TabView.Measurement, typeof(MeasurementViewModel)),
            new Tuple<TabView, Type>(TabView.Export, typeof(ExportViewModel)),
        };
        
        private static readonly IEnumerable<TabView> ViewsExcludedFromMainMenu = new[]
        {
            TabView.Plan,
            TabView.Prepare,
            TabView.Settings,
            TabView.Measurement,
            TabView.Export
        };
        
        public static int GetTabIndexByTabView(string tabViewName)
        {
            // Enum.TryParse here is case-sensitive, so "Prepare" gives 2, while "prepare" or an
            // unknown name gives -1.
            if (!Enum.TryParse(tabViewName, out TabView tabView))
            {
                return -1;
            }

            return GetTabIndexByTabView(tabView);
        }
        
        public static int GetTabIndexByTabView(TabView tabView)
        {
            // Pairs each entry with its position and returns the position of the first match, or
            // -1 when the value is not listed.
            return Views
                .Select((t, index) => new { t, index })
                .Where(obj => obj.t.Item1 == tabView)
                .FirstOrDefault()?.index ?? -1;
        }

        public static Type GetViewModelTypeByTabView(TabView tabView)
        {
            // First throws InvalidOperationException for a value missing from Views; all six enum
            // values are listed.
            return Views.First(t => t.Item1 == tabView).Item2;
        }

        public static Type GetViewModelTypeByTabItem(TabItem tabItem)
        {
            // Compares the TabItem Tag, cast to string, with the enum names. A null Tag or a name
            // with no match yields null, and a Tag that is not a string makes the cast throw.
            return Views.FirstOrDefault(tuple => tuple.Item1.ToString() == (string)tabItem.Tag)?.Item2;
        }
        
        public static bool IsVisibleInMainMenu(string tabViewName)
        {
            // Only Start is absent from the exclusion list, so this returns true for "Start" and
            // also for any name that is not one of the five excluded tabs.
            return !ViewsExcludedFromMainMenu.Any(v => v.ToString() == tabViewName);
        }
    }
}
