/*
 * Reports whether the running executable is let through the local firewall, reading the firewall
 * state and rule list through the platform's firewall COM objects.
 */
using MIRAController.Models.Settings;
using NetFwTypeLib;
using System;
using System.Linq;
using System.Management;
using System.Reflection;

namespace MIRAController.Services
{
    public class DeviceInfoService
    {

        public bool AppIsConfiguerdInFirewall()
        {


            INetFwMgr fireWallsetting = (INetFwMgr)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwMgr", false));
            INetFwPolicy2 currentFirewallPolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            string strExeFilePath = Assembly.GetExecutingAssembly().Location;

            var appRules = currentFirewallPolicy.Rules.OfType<INetFwRule>().Where(policy => policy.Name.ToLower() == "MIRA Controller".ToLower() && policy.Action == NET_FW_ACTION_.NET_FW_ACTION_ALLOW && policy.Profiles >= (int)NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC && policy.ApplicationName.ToLower() == strExeFilePath.ToLower());
            bool windowsFirewallIsOn = fireWallsetting.LocalPolicy.CurrentProfile.FirewallEnabled;
            // True when the firewall is off. Otherwise it needs at least two allow rules with this
            // name, a profile mask no lower than the public flag and this executable's path; name
            // and path compare case-insensitively.
            bool firewallIsConfigured = !windowsFirewallIsOn || appRules.Count() >= 2;
            return firewallIsConfigured;
        }

    }


}
