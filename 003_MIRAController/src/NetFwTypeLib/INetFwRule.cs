/*
 * Declares the COM interface of one firewall rule, limited to its name, the application it covers,
 * the profiles it applies to and whether it allows or blocks traffic. Each property reads and
 * writes through COM calls to the underlying object rather than holding a managed copy, and string
 * values cross the boundary as BSTRs.
 */
namespace NetFwTypeLib
{
    /// <summary>
    /// The GUID ties this declaration to the COM interface, and TypeIdentifier lets the runtime
    /// treat it as the same type as other declarations with that GUID.
    /// </summary>
    [System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2"), System.Runtime.InteropServices.TypeIdentifier()]
    public interface INetFwRule
    {
        [System.Runtime.InteropServices.DispId(1)]
        string Name { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall), System.Runtime.InteropServices.DispId(1)][return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] get; [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall), System.Runtime.InteropServices.DispId(1)][param: System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] set; }
        [System.Runtime.InteropServices.DispId(3)]
        string ApplicationName { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall), System.Runtime.InteropServices.DispId(3)][return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] get; [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall), System.Runtime.InteropServices.DispId(3)][param: System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] set; }
        /// <summary>
        /// Profiles is a plain int rather than an enum, so whatever number a caller sets passes to
        /// COM without any check here.
        /// </summary>
        [System.Runtime.InteropServices.DispId(16)]
        int Profiles { [System.Runtime.InteropServices.DispId(16), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] get; [System.Runtime.InteropServices.DispId(16), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)][param: System.Runtime.InteropServices.In] set; }
        /// <summary>
        /// Takes NET_FW_ACTION_, where 0 blocks and 1 allows; that enum also has NET_FW_ACTION_MAX
        /// = 2, which names neither action.
        /// </summary>
        [System.Runtime.InteropServices.DispId(18)]
        NET_FW_ACTION_ Action { [System.Runtime.InteropServices.DispId(18), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] get; [System.Runtime.InteropServices.DispId(18), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)][param: System.Runtime.InteropServices.In] set; }
    }
}
