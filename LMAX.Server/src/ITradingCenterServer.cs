/*
 * Declares a COM interface, bound to the native type by the Guid attribute, whose members are
 * InternalCall stubs that the runtime dispatches through COM. Methods carry DispIds 1 to 4 and the
 * read-only properties carry 11 to 14.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[ComImport]
[Guid("73974e89-f273-4e94-a54f-08737a389f0f")]
public interface ITradingCenterServer
{
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1)]
    void AccureForUsing();

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(2)]
    void FinishUsing();

    /// <summary>
    /// The storage name is marshalled to native code as a BSTR.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(3)]
    void AccureForUsingEx([In] [MarshalAs(UnmanagedType.BStr)] string _storage_name);

    /// <summary>
    /// The three object properties come back as raw COM interface pointers, so callers must cast
    /// each one to the interface they expect.
    /// </summary>
    [DispId(11)]
    object SDAManager
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(11)]
        [return: MarshalAs(UnmanagedType.Interface)]
        get;
    }

    [DispId(12)]
    object DataProvider
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(12)]
        [return: MarshalAs(UnmanagedType.Interface)]
        get;
    }

    [DispId(13)]
    object CommandsProvider
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(13)]
        [return: MarshalAs(UnmanagedType.Interface)]
        get;
    }

    /// <summary>
    /// MastersCount has only a getter; IncrementMastersCount below is the only member here that
    /// takes a value for it.
    /// </summary>
    [DispId(14)]
    int MastersCount
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(14)]
        get;
    }

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(4)]
    void IncrementMastersCount([In] bool _Val);
}
