using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CaseWare
{
    /// <summary>
    /// A client file open in the host.
    /// </summary>
    [ComImport]
    [Guid("D989A292-8D65-472E-B8AC-1E7D9EFDEBF7")]
    [TypeIdentifier]
    public interface CWClient
    {
        string FileName
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
    }
}
