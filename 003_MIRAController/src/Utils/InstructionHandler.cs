/*
 * Builds the preparation checklist for one antenna system. The list opens with a mounting step
 * looked up by system name in MountingSteps, then adds the same five steps for every system, then
 * numbers them all by position. Each call creates new InstructionStep objects, so a caller can
 * edit or reorder its returned collection without touching later results.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace MIRAController.Utils
{
    public static class InstructionHandler
    {
        /// <summary>
        /// The first step differs per antenna system; the rest follow the order in which the
        /// program itself connects: firewall, network, settings, positioning.
        /// </summary>
        private static readonly Dictionary<string, string> MountingSteps = new Dictionary<string, string>
        {
            { "MIRA HDR", "Mount the antenna array on its trailer and connect the wheel encoder cable." },
            { "MIRA Compact", "Fit the antenna array in the Compact frame and connect the wheel encoder cables." }
        };

        /// <summary>
        /// A new list of steps for "MIRA HDR" or "MIRA Compact", numbered from 1. Any other name
        /// throws KeyNotFoundException.
        /// </summary>
        public static ObservableCollection<InstructionStep> GetAntennaSystemInstructions(string antennaSystem)
        {
            // The mounting lookup is the first element, so an unknown name throws before any other
            // step is built. Only steps given a CommandParameter carry a link; the first and last
            // steps have none.
            var steps = new ObservableCollection<InstructionStep>
            {
                new InstructionStep { Text = MountingSteps[antennaSystem] },
                new InstructionStep
                {
                    Text = "Allow the controller program through the Windows firewall.",
                    LinkText = "Firewall help",
                    CommandParameter = "FirewallDialog"
                },
                new InstructionStep
                {
                    Text = "Connect the computer to the MIRA unit with the network cable and switch the unit on.",
                    LinkText = "Connection help",
                    CommandParameter = "ConnectionHelpDialog"
                },
                new InstructionStep
                {
                    Text = "Check the antenna settings: samples, trigger and wheel.",
                    LinkText = "Antenna settings",
                    CommandParameter = "Settings 0"
                },
                new InstructionStep
                {
                    Text = "Connect the positioning device and check its settings.",
                    LinkText = "Positioning settings",
                    CommandParameter = "Settings 1"
                },
                new InstructionStep
                {
                    Text = "Wait until the status bar shows the system connected and the GNSS time lock acquired."
                }
            };

            // Numbers come from list position after the list is built, so adding or moving a step
            // renumbers the rest; the six steps here get 1 through 6.
            for (var i = 0; i < steps.Count; i++)
            {
                steps[i].Number = i + 1;
            }

            return steps;
        }
    }
}
