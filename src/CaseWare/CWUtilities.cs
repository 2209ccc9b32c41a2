using System.Runtime.InteropServices;

namespace CaseWare
{
    /// <summary>
    /// The host's utilities object. CoClass makes `new CWUtilities()` create the class it names.
    /// </summary>
    [ComImport]
    [Guid("9DCDFCC8-16E9-416A-B2A5-563C3EB888C0")]
    [CoClass(typeof(StandIn.HostUtilities))]
    [TypeIdentifier]
    public interface CWUtilities : ICWUtilities
    {
    }
}
