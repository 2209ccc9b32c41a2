/*
 * Embedded COM interface for a client collection that can be enumerated, opens a client file by
 * name and reads metadata for a path.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CaseWare
{
    [ComImport, DefaultMember("Item")]
    [Guid("99B39E7F-CD0C-41D0-B1FA-1C13D8D3501E")]
    [TypeIdentifier]
    public interface ICWClients : IEnumerable
    {
        /// <summary>
        /// UserId and Password are optional Variants; when a caller omits them, COM interop passes
        /// them as missing parameters.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        [return: MarshalAs(UnmanagedType.Interface)]
        CWClient Open([In][MarshalAs(UnmanagedType.BStr)] string FileName, [In][Optional][MarshalAs(UnmanagedType.Struct)] object UserId, [In][Optional][MarshalAs(UnmanagedType.Struct)] object Password);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(19)]
        [return: MarshalAs(UnmanagedType.Interface)]
        CWMetaData GetMetaData([In][MarshalAs(UnmanagedType.BStr)] string Path);
    }
}
