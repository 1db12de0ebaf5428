/*
 * Declares the COM interface of the newer firewall policy object, from which only the rule
 * collection is reached.
 */
namespace NetFwTypeLib
{
    [System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.Guid("98325047-C671-4174-8D81-DEFCD3F03186"), System.Runtime.InteropServices.TypeIdentifier()]
    public interface INetFwPolicy2
    {
        /// <summary>
        /// Dispatch id 7 must match the COM type's numbering, because late-bound calls find the
        /// member by this id rather than by name.
        /// </summary>
        [System.Runtime.InteropServices.DispId(7)]
        INetFwRules Rules { [System.Runtime.InteropServices.DispId(7), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)][return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] get; }
    }
}
