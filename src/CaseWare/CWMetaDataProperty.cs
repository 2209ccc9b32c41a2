using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CaseWare
{
    /// <summary>
    /// One metadata entry; value is marshalled as a VARIANT.
    /// </summary>
    [ComImport]
    [Guid("1C2F7BCC-A9E4-49BE-A741-A52DA6FF0CFD")]
    [TypeIdentifier]
    public interface CWMetaDataProperty
    {
        object value
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
        }
    }
}
