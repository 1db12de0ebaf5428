/*
 * Gives managed code a COM view of the Windows Firewall manager, whose one property leads to the
 * local policy object.
 */
namespace NetFwTypeLib
{
    /// <summary>
    /// TypeIdentifier lets the runtime treat this as the same type as other declarations carrying
    /// this GUID.
    /// </summary>
    [System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.Guid("F7898AF5-CAC4-4632-A2EC-DA06E5111AF2"), System.Runtime.InteropServices.TypeIdentifier()]
    public interface INetFwMgr
    {
        [System.Runtime.InteropServices.DispId(1)]
        INetFwPolicy LocalPolicy { [System.Runtime.InteropServices.DispId(1), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)][return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get; }
    }
}
