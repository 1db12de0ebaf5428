/*
 * Answers, through an overridable method, whether the firewall lets this executable through; the
 * demo subclass skips the check.
 */
using NetFwTypeLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MIRAController.Services
{
    internal class FirewallService
    {
        public virtual bool ConfigureFirewall()
        {
           INetFwMgr fireWallsetting = (INetFwMgr)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwMgr", false));
           INetFwPolicy2 currentFirewallPolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));

            string strExeFilePath = Assembly.GetExecutingAssembly().Location;
            IEnumerable<INetFwRule> appRules = currentFirewallPolicy.Rules.OfType<INetFwRule>().Where(policy => policy.Name.ToLower() == "MIRA Controller".ToLower() && policy.Action == NET_FW_ACTION_.NET_FW_ACTION_ALLOW && policy.Profiles >= (int)NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC && policy.ApplicationName.ToLower() == strExeFilePath.ToLower());
            bool windowsFirewallIsOn = fireWallsetting.LocalPolicy.CurrentProfile.FirewallEnabled;
            // Nothing is written to the firewall. The result is true when the current profile has
            // the firewall off, or when two or more matching allow rules exist for this
            // executable's path.
            bool firewallIsConfigured = !windowsFirewallIsOn || appRules.Count() >= 2;
            return firewallIsConfigured;
        }
    }

    internal class DemoFirewallService : FirewallService
    {
        /// <summary>
        /// Always true, so demo runs never depend on the host's firewall state.
        /// </summary>
        public override bool ConfigureFirewall()
        {
           return true;
        }
    }
    

}
