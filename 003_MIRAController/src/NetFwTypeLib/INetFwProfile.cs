/*
 * Declares the COM interface of a firewall profile, reached through INetFwPolicy.CurrentProfile,
 * and exposes only the flag that turns the firewall on or off for that profile.
 */
namespace NetFwTypeLib
{
    [System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.Guid("174A0DDA-E9F9-449D-993B-21AB667CA456"), System.Runtime.InteropServices.TypeIdentifier()]
    public interface INetFwProfile
    {
        /// <summary>
        /// The In attribute on the setter passes the new value one way, into the COM object.
        /// </summary>
        [System.Runtime.InteropServices.DispId(2)]
        bool FirewallEnabled { [System.Runtime.InteropServices.DispId(2), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] get; [System.Runtime.InteropServices.DispId(2), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)][param: System.Runtime.InteropServices.In] set; }
    }
}
