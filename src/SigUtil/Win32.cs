/*
 * Declares P/Invoke entry points into crypt32 and advapi32. Each one sets SetLastError, so after a
 * false or zero return Marshal.GetLastWin32Error gives the Windows error code. Handles come back
 * as IntPtr and are released only by their matching call: CertCloseStore for CertOpenStore,
 * CertFreeCertificateContext for created or found contexts, and CryptReleaseContext for
 * CryptAcquireContext.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace SigUtil
{
    /// <summary>
    /// The Windows crypto API calls of CertStore, KeyContainers and CryptoRSA.
    /// </summary>
    internal class Win32
    {
        /// <summary>
        /// The provider is an IntPtr because the API takes either a predefined numeric provider or
        /// a string pointer; pvPara is passed as a UTF-16 store name.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern IntPtr CertOpenStore(IntPtr lpszStoreProvider, IntPtr dwEncodingType, IntPtr hCryptProv, uint dwFlags, [MarshalAs(UnmanagedType.LPWStr)] string pvPara);

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern IntPtr CertCreateCertificateContext(uint dwCertEncodingType, byte[] pbCertEncoded, uint cbCertEncoded);

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertSetCertificateContextProperty(IntPtr pCertContext, uint dwPropId, uint dwFlags, IntPtr pvData);

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertAddCertificateContextToStore(IntPtr hCertStore, IntPtr pCertContext, uint dwAddDisposition, IntPtr ppStoreContext);

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertFreeCertificateContext(IntPtr pCertContext);

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertCloseStore(IntPtr hCertStore, uint dwFlags);

        /// <summary>
        /// Pass IntPtr.Zero as pPrevCertContext to start a search; passing a previous match
        /// continues after it, and the API frees that context.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern IntPtr CertFindCertificateInStore(IntPtr hCertStore, uint dwCertEncodingType, uint dwFindFlags, uint dwFindType, [MarshalAs(UnmanagedType.LPWStr)] string pvFindPara, IntPtr pPrevCertContext);

        /// <summary>
        /// The structure type is a uint, so only predefined numeric types fit, not OID strings.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CryptDecodeObjectEx(uint dwCertEncodingType, uint lpszStructType, IntPtr pbEncoded, uint cbEncoded, uint dwFlags, IntPtr pDecodePara, IntPtr pvStructInfo, ref uint pcbStructInfo);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptAcquireContext(ref IntPtr phProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);

        /// <summary>
        /// pdwDataLen holds the buffer size on input and the returned length on output.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool CryptGetProvParam(IntPtr hProv, uint dwParam, StringBuilder pbData, ref uint pdwDataLen, uint dwFlags);
    }
}
