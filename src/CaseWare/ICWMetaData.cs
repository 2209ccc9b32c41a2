/*
 * Declares the COM interface for reading, adding, removing and saving a client file's metadata
 * entries by name, with each name passed as a BSTR.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CaseWare
{
    /// <summary>
    /// The metadata of a client file, by name; changes are kept only after Commit.
    /// </summary>
    [ComImport]
    [Guid("779B2EB8-B0A4-456D-96F8-533FA0FB997C")]
    [TypeIdentifier]
    public interface ICWMetaData
    {
        /// <summary>
        /// The entry comes back as an interface pointer, and its content is read through
        /// CWMetaDataProperty.value.
        /// </summary>
        CWMetaDataProperty this[[In][MarshalAs(UnmanagedType.BStr)] string Name]
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        bool Exists([In][MarshalAs(UnmanagedType.BStr)] string Name);

        /// <summary>
        /// Value is marshalled as a VARIANT, so a boxed number, string or other VARIANT-compatible
        /// value can be passed.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Add([In][MarshalAs(UnmanagedType.BStr)] string Name, [In][MarshalAs(UnmanagedType.Struct)] object Value);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void Remove([In][MarshalAs(UnmanagedType.BStr)] string Name);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void Commit();
    }
}
