/*
 * Embedded COM interface declaring two utility calls: running an HTML dialog and turning a stream
 * into a Base64 string.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CaseWare
{
    [ComImport]
    [Guid("0CF93D1E-6312-4AFD-9D45-1C73724F5194")]
    [TypeIdentifier]
    public interface ICWUtilities
    {
		/// <summary>
		/// The argument and the result travel as Variants, and Flags may be omitted.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(11)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object RunHTMLDialog([In][MarshalAs(UnmanagedType.BStr)] string sHTMLFileName, [In][MarshalAs(UnmanagedType.Struct)] object argument, [In][Optional][MarshalAs(UnmanagedType.Struct)] object Flags);

        /// <summary>
        /// The stream goes in as a Variant and the text comes back as a BSTR.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(22)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string StreamToBase64([In][MarshalAs(UnmanagedType.Struct)] object stream);
    }
}
