/*
 * Declares the COM interface for a firewall policy, reached through INetFwMgr.LocalPolicy, and
 * exposes only its current profile.
 */
namespace NetFwTypeLib
{
    [System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.Guid("D46D2478-9AC9-4008-9DC7-5563CE5536CC"), System.Runtime.InteropServices.TypeIdentifier()]
    public interface INetFwPolicy
    {
        /// <summary>
        /// Getter only, so changes go through the returned INetFwProfile, such as its
        /// FirewallEnabled flag.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1)]
        INetFwProfile CurrentProfile { [System.Runtime.InteropServices.DispId(1), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)][return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get; }
    }
}
