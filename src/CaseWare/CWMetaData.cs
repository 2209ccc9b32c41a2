/*
 * Describes the metadata of a client file, taking every member from ICWMetaData.
 */
using System.Runtime.InteropServices;

namespace CaseWare
{
    [ComImport]
    [Guid("1FAA6A17-CC5E-4045-AC45-5DD142AD3691")]
    [TypeIdentifier]
    public interface CWMetaData : ICWMetaData
    {
    }
}
