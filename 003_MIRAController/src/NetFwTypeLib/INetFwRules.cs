namespace NetFwTypeLib
{
    /// <summary>
    /// Embedded COM interface. Count, Add, Remove and Item precede _NewEnum in the vtable; only the
    /// enumerator is used, so the gap keeps its slot.
    /// </summary>
    [System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.Guid("9C4C6277-5027-441E-AFAE-CA1F542DA009"), System.Runtime.InteropServices.TypeIdentifier()]
    public interface INetFwRules : System.Collections.IEnumerable
    {
        void _VtblGap1_4();
        [System.Runtime.InteropServices.DispId(-4)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new System.Collections.IEnumerator GetEnumerator();
    }
}
