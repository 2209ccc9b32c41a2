using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CaseWare
{
    /// <summary>
    /// The host's application object. CoClass makes `new CWApplication()` create the class it names.
    /// </summary>
    [ComImport]
    [Guid("2D407999-96F3-4A19-9FF6-6075363115C0")]
    [CoClass(typeof(StandIn.HostApplication))]
    [TypeIdentifier]
    public interface CWApplication
    {
        /// <summary>
        /// The host's version of the given kind, such as "major.minor.build" for vtAPP.
        /// </summary>
        string this[CWVersionType Type]
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        CWClient ActiveClient
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        ICWClients Clients
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        void UpdateUI();
    }
}
