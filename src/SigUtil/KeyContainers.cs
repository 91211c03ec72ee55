/*
 * Checks for and deletes RSA key containers of the enhanced provider through CryptoAPI calls on
 * the Win32 class. isKeyAvailable works from the list that GetContainerNames enumerates, while
 * isKeyAvailable2 tries to open the container directly. Failures come back as false, and any
 * caught exception message is left in the static ErrorMessage.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;

namespace SigUtil
{
    public class KeyContainers
    {
        /// <summary>
        /// Shared by every method and overwritten by each caught exception. Nothing here resets it,
        /// so it can still hold an older message after a later success.
        /// </summary>
        public static string ErrorMessage = "";
        private const string title = "KeyContainers";

        private const UInt32 PROV_RSA_FULL = 0x00000001;
        private const UInt32 CRYPT_VERIFYCONTEXT = 0xF0000000;
        private const UInt32 CRYPT_FIRST = 0x00000001;
        private const UInt32 PP_ENUMCONTAINERS = 0x00000002;
        private const UInt32 CRYPT_MACHINE_KEYSET = 0x00000020;
        private const UInt32 CRYPT_DELETEKEYSET = 0x00000010;//delete the key container

        private const string MS_ENHANCED_PROV = "Microsoft Enhanced Cryptographic Provider v1.0";

        /// <summary>
        /// With CRYPT_DELETEKEYSET, acquiring the context deletes the container instead of opening
        /// it, so no handle is returned and none needs releasing. The return value reports whether
        /// the delete succeeded.
        /// </summary>
        public static bool DeleteContainer(string container, bool MachineKey)
        {
            string Provider = MS_ENHANCED_PROV;
            IntPtr hProv = IntPtr.Zero;
            uint ProvType = PROV_RSA_FULL;
            uint Flags = CRYPT_DELETEKEYSET;

            // add machine flag to finding keys stored in the local machine key store.
            if (MachineKey)
                Flags = Flags | CRYPT_MACHINE_KEYSET;

            try
            {
                return Win32.CryptAcquireContext(ref hProv, container, Provider, ProvType, Flags);
            }
            catch (Exception exp)
            {
                ErrorMessage = exp.Message;
            }
            return false;

        }

        /// <summary>
        /// Flags of 0 open an existing container in the user key set, so success means the
        /// container exists. The handle is released at once.
        /// </summary>
        public static bool isKeyAvailable2(string container)
        {
            string Provider = MS_ENHANCED_PROV;
            IntPtr hProv = IntPtr.Zero;
            UInt32 ProvType = PROV_RSA_FULL;
            UInt32 Flags = 0;

            try
            {
                if (!Win32.CryptAcquireContext(ref hProv, container, Provider, ProvType, Flags)) return false;
                if (hProv != IntPtr.Zero)
                {
                    Win32.CryptReleaseContext(hProv, 0);
                }
                return true;
            }
            catch (Exception exp)
            {
                ErrorMessage = exp.Message;
            }

            return false;
        }

        /// <summary>
        /// Exact, case-sensitive match against the enumerated names. A null list, whether from no
        /// containers or a failed enumeration, gives false.
        /// </summary>
        public static bool isKeyAvailable(string containerName)
        {
            string[] names = GetContainerNames();
            if (null == names) return false;
            foreach (string name in names)
            {
                if (name == containerName)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A verify context, which needs no container name, is enough to enumerate. Without
        /// CRYPT_MACHINE_KEYSET only the user's containers are listed.
        /// </summary>
        private static string[] GetContainerNames()
        {
            ArrayList alContainers = new ArrayList();
            uint ContainerNameLen = 256;
            string Provider = MS_ENHANCED_PROV;
            string Container = null;
            uint ProvType = PROV_RSA_FULL;
            uint Flags = CRYPT_VERIFYCONTEXT;
            uint Param = PP_ENUMCONTAINERS;
            IntPtr hProv = IntPtr.Zero;
            uint dwFlags = CRYPT_FIRST;

            try
            {
                if (!Win32.CryptAcquireContext(ref hProv, Container, Provider, ProvType, Flags)) return null;
                StringBuilder sb = new StringBuilder(256);
                // CRYPT_FIRST restarts the enumeration, so it is sent only on the first call and
                // cleared afterwards. The loop ends as soon as a call fails, which covers running
                // out of names as well as errors.
                while (Win32.CryptGetProvParam(hProv, Param, sb, ref ContainerNameLen, dwFlags))
                {
                    dwFlags = 0;
                    alContainers.Add(sb.ToString());
                    // Each call gets the whole buffer again: the last one set the length to the name it copied.
                    ContainerNameLen = 256;
                }
                if (hProv != IntPtr.Zero)
                {
                    Win32.CryptReleaseContext(hProv, 0);
                }
            }
            catch (Exception exp)
            {
                ErrorMessage = exp.Message;
            }
            // Returns null both when nothing was found and when acquiring the context failed,
            // never an empty array.
            if (alContainers.Count == 0) return null;
            return (string[])alContainers.ToArray(Type.GetType("System.String"));
        }
    };

}
