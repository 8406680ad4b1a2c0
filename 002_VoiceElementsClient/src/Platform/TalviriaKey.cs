using System;
using System.Runtime.InteropServices;

namespace NordaTro
{
    /// <summary>
    /// This class wraps a CSP key container and the security descriptor that limits access to it.
    /// </summary>
    internal class TalviriaKey : IDisposable
    {
        private TalviriaSecDesc m_TalviriaSecDesc;
        public TalviriaSecDesc TalviriaSecDesc
        {
            get
            {
                // Created on first use from the current provider handle.
                if (m_TalviriaSecDesc == null)
                {
                    m_TalviriaSecDesc = new TalviriaSecDesc(this.m_ipProvider);
                }
                return m_TalviriaSecDesc;
            }
        }
        /// <summary>
        /// IntPtr.Zero means no context is held.
        /// </summary>
        private IntPtr m_ipProvider = IntPtr.Zero;

        /// <summary>
        /// acquire a CSP container with name "key".
        /// </summary>
        /// <param name="key">key name of the csp container</param>
        public TalviriaKey(string key)
        {
            // flags: CRYPT_MACHINE_KEYSET | CRYPT_SILENT
            if (!WinUmc.CryptAcquireContext(out m_ipProvider, key, WinUmc.CryptDefines.MS_ENHANCED_PROV, (uint) WinUmc.CryptDefines.CryptConstants.PROV_RSA_FULL, 96u))
                throw new System.Exception("TalviriaKey Constructor");
        }
        /*
         * release resource
         */
        public void Dispose()
        {
            // The descriptor was built from the provider handle, so it is disposed before that
            // handle is released.
            if (m_TalviriaSecDesc != null)
            {
                m_TalviriaSecDesc.Dispose();
                m_TalviriaSecDesc = null;
            }
            if (this.m_ipProvider != IntPtr.Zero)
                if (!WinUmc.CryptReleaseContext(m_ipProvider, 0))
                {
                    // Clear the handle before throwing, so that a later Dispose call does not try
                    // to release the same context again.
                    m_ipProvider = IntPtr.Zero;
                    throw new System.Exception("CryptReleaseContext");
                }
            this.m_ipProvider = IntPtr.Zero;
        }
        /*
         * Save CSP container's DACL
         * it is used to limit who can use the csp container.
         */
        public void SaveSecDesc()
        {
            // Fixed 1000-byte buffer for the descriptor. It is freed in finally, even when a step
            // below throws.
            IntPtr ipSecurityDescriptor = Marshal.AllocHGlobal(1000);
            try
            {
                if (!WinUmc.InitializeSecurityDescriptor(ipSecurityDescriptor, 1))
                    throw new System.Exception("InitializeSecurityDescriptor Error: " + Marshal.GetLastWin32Error());

                // Marks the DACL as present and not defaulted. Reading TalviriaSecDesc here
                // creates it if needed.
                if (!WinUmc.SetSecurityDescriptorDacl(ipSecurityDescriptor, 1, TalviriaSecDesc.TalviriaAcl.m_ipACL, 0))
                    throw new System.Exception("SetSecurityDescriptorDacl Error: " + Marshal.GetLastWin32Error());

                // parameter: PP_KEYSET_SEC_DESCR
                if (!WinUmc.CryptSetProvParam(m_ipProvider, 8u, ipSecurityDescriptor, (uint)WinUmc.CryptDefines.Constants.DACL_SECURITY_INFORMATION))
                    throw new System.Exception("CryptSetProvParam failed: " + Marshal.GetLastWin32Error());
            }
            finally
            {
                Marshal.FreeHGlobal(ipSecurityDescriptor);
            }

        }
    }
}
