using System.Runtime.InteropServices;
using System.Text;
using System;
using System.IO;

namespace VoiceElements.Common
{
    /// <summary>
    /// Thin wrappers over the Windows network-connection API in mpr.dll and the INI profile
    /// functions in kernel32.
    /// </summary>
    public class UmcLibrary
    {
        #region Network Constants


        /// <summary>
        /// Values for the fForce argument of WNetCancelConnection2A. FORCE_FALSE makes the cancel
        /// fail while files on the connection are still open.
        /// </summary>
        private const int FORCE_FALSE = 0x0;
        private const int FORCE_TRUE = 0x1;
        //	 The function was successful.
        private const int NO_ERROR = 0;
        // Record the connection in the user profile, and attempt to restore it at logon time.
        private const int CONNECT_UPDATE_PROFILE = 0x00000001;
        // Disk resources.
        private const int RESOURCETYPE_DISK = 0x00000001;
        // Print resources.
        private const int RESOURCETYPE_PRINT = 0x00000002;
        // Any type of resource.
        private const int RESOURCETYPE_ANY = 0x00000000;
        // The enumeration includes currently connected resources.
        private const int RESOURCE_CONNECTED = 0x00000001;
        // The enumeration includes resources that are remembered but not currenly connected.
        private const int RESOURCE_REMEMBERED = 0x00000003;
        // The enumeration includes resources in the global network.
        private const int RESOURCE_GLOBALNET = 0x00000002;
        // This resource is a domain.
        private const int RESOURCEDISPLAYTYPE_DOMAIN = 0x00000001;
        // This type of resource is generic; that is, it is neither a server nor a share.
        private const int RESOURCEDISPLAYTYPE_GENERIC = 0x00000000;
        // This resource is a server.
        private const int RESOURCEDISPLAYTYPE_SERVER = 0x00000002;
        // This resource is a share point.
        private const int RESOURCEDISPLAYTYPE_SHARE = 0x00000003;
        // This resource can be connected to; use this value only with RESOURCE_GLOBALNET.
        private const int RESOURCEUSAGE_CONNECTABLE = 0x00000001;
        // This resource is a container.
        private const int RESOURCEUSAGE_CONTAINER = 0x00000002;
        // The user does not have permission for the specified resource.
        private const int ERROR_ACCESS_DENIED = 5;

        /// <summary>
        /// The local device name is already in use. MapNetworkDrive treats this as success.
        /// </summary>
        private const int ERROR_ALREADY_ASSIGNED = 85;

        private const int ERROR_BAD_DEV_TYPE = 66;

        private const int ERROR_BAD_DEVICE = 1200;
        // The network name cannot be found.
        private const int ERROR_BAD_NET_NAME = 67;

        private const int ERROR_BAD_PROFILE = 1206;
        // A network component has not started.
        private const int ERROR_BAD_PROVIDER = 1204;
        // The operation is busy; either a connect or disconnect command is in progress for this network.
        private const int ERROR_BUSY = 170;
        // The operation was canceled by the user.
        private const int ERROR_CANCELLED = 1223;
        // The command could not be performed because the user profile could not be opened.
        private const int ERROR_CANNOT_OPEN_PROFILE = 1205;

        private const int ERROR_DEVICE_ALREADY_REMEMBERED = 1202;

        private const int ERROR_EXTENDED_ERROR = 1208;
        // Either the password is invalid, or the network path refers to a Distributed File System root that was not specified as a resource name when the DFS namespace was being browsed.
        private const int ERROR_INVALID_PASSWORD = 86;
        // The specified network path is invalid or a network component is not currently available.
        private const int ERROR_NO_NET_OR_BAD_PATH = 1203;


        #endregion

        #region Network DLL Imports

        /// <summary>
        /// The ANSI entry point is bound explicitly, so every string is marshaled as LPStr to
        /// match. The one-element array marshals as a pointer to a single structure.
        /// </summary>
        [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2A")]
        private static extern int WNetAddConnection2A(
            [MarshalAs(UnmanagedType.LPArray)] NETRESOURCEA[] lpNetResource,
            [MarshalAs(UnmanagedType.LPStr)] string lpPassword,
            [MarshalAs(UnmanagedType.LPStr)] string UserName,
            int dwFlags);

        /// <summary>
        /// Field order and types must match the native NETRESOURCEA layout, because the structure
        /// is passed by pointer. Do not reorder or insert fields.
        /// </summary>
        private struct NETRESOURCEA
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpLocalName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpRemoteName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpComment;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpProvider;
        }

        [DllImport("mpr.dll", EntryPoint = "WNetCancelConnection2A")]
        private static extern int WNetCancelConnection2A(
            [MarshalAs(UnmanagedType.LPStr)] string lpName,
             int dwFlags, int fForce);
        #endregion

        #region INI DLL Imports
        /// <summary>
        /// With no CharSet given, strings marshal as ANSI. The StringBuilder must have a capacity
        /// of at least nSize, because the native side writes up to nSize characters into it.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint GetPrivateProfileString(
            string lpAppName, 
            string lpKeyName,
            string lpDefault, 
            System.Text.StringBuilder lpReturnedString, 
            uint nSize,
            string lpFileName);

        [DllImport("kernel32.dll")]
        public static extern int WritePrivateProfileStringA(
            [MarshalAs(UnmanagedType.LPStr)] string lpAppName, 
            [MarshalAs(UnmanagedType.LPStr)] string lpKeyName,
            [MarshalAs(UnmanagedType.LPStr)] string lpString,
            [MarshalAs(UnmanagedType.LPStr)] string lpFileName
            );
        #endregion
        /// <summary>
        /// Attempts to map the specified local name to the remote name as an
        /// SMB device.  If the tempt fails, an exception with an error code
        /// is thrown
        /// </summary>
        /// <param name="localname">A string containing the desired local device name.</param>
        /// <param name="remotename">A string containing the network path to connect to.</param>
        public static void MapNetworkDrive(string localname, string remotename)
        {
            try
            {
                // Any existing connection on the local name is dropped first. Failures are
                // ignored, for example when nothing is mapped there yet.
                UnMapNetworkDrive(localname);
            }
            catch (Exception)
            {
            }

            // Only dwType, the two names and the provider are filled in. Scope, display type and
            // usage stay 0.
            NETRESOURCEA[] netRes = new NETRESOURCEA[1];
            netRes[0] = new NETRESOURCEA();
            netRes[0].dwType = RESOURCETYPE_DISK;
            int dwFlags = CONNECT_UPDATE_PROFILE;
            netRes[0].lpLocalName = localname;
            netRes[0].lpRemoteName = remotename;
            // With a null provider, Windows picks the network provider from the remote name.
            netRes[0].lpProvider = null;

            // A null password and user name connect with the credentials of the current user.
            int retVal = WNetAddConnection2A(netRes, null, null, dwFlags);

            if (retVal != NO_ERROR)
            {
                // Because a failed unmap is ignored above, the local name may still point at a
                // different remote path. This branch returns without checking that.
                if (retVal == ERROR_ALREADY_ASSIGNED)
                {
                    //This is okay, we already have a drive mapped.  Just use it
                    return;
                }
                else
                {
                    throw new Exception("Error Mapping Drive.  Error Code: " + retVal);
                }
            }
        }

        /// <summary>
        /// Unmaps a network drive or device that was previously connected to a
        /// a remote resource.  If the unmap fails, an exception is thrown.
        /// </summary>
        /// <param name="localname">A string that specifes a drive letter or device
        /// name that identifies the previous connection to be closed.</param>
        public static void UnMapNetworkDrive(string localname)
        {
            

            // CONNECT_UPDATE_PROFILE also removes the remembered connection from the user profile,
            // so it is not restored at the next logon.
            int retVal = WNetCancelConnection2A(localname, CONNECT_UPDATE_PROFILE, FORCE_FALSE);

            if (retVal != NO_ERROR)
            {
                throw new Exception("Error Mapping Drive.  Error Code: " + retVal);
            }
        }
    }
}
