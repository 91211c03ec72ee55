/*
 * Wraps native certificate-store calls from the Win32 class so .NET certificates can be imported,
 * located and matched by name. CertPEMtoX509 turns PEM text into an X509Certificate2, and
 * AddCertInMyStore or AddCertInRootStore then put it into the MY or ROOT store. The two find
 * methods open the same stores by issuer string and copy the encoded bytes of a hit into a managed
 * certificate. GetCertCN pulls the CN value out of a distinguished name so the MY search can also
 * match on subject. Every store and context handle is opened and closed within a single call, so
 * no native state outlives a method.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SigUtil
{
    public class CertStore
    {
        #region PROV_INFO Structures
        /// <summary>
        /// Sequential layout keeps the fields in declared order, matching the native key-provider
        /// record. StructureToPtr copies it into unmanaged memory before it is attached to a
        /// certificate context.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class CRYPT_KEY_PROV_INFO
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pwszContainerName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pwszProvName;
            public uint dwProvType;
            public uint dwFlags;
            public uint cProvParam;
            public IntPtr rgProvParam;
            public uint dwKeySpec;
        }
        #endregion

        #region CertificateContext Structures with marshaling
        /// <summary>
        /// Only ever read with PtrToStructure from a context pointer the find calls return.
        /// pbCertEncoded points into memory owned by that context, so its bytes must be copied out
        /// before the context is freed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct CertificateContext
        {
            public uint dwCertEncodingType;
            public IntPtr pbCertEncoded;
            public uint cbCertEncoded;
            public IntPtr pCertInfo;
            public IntPtr hCertStore;
        }
        #endregion

        private const uint PROV_RSA_FULL = 0x00000001;
        private const uint CRYPT_MACHINE_KEYSET = 0x00000020;
        private const uint CERT_KEY_PROV_INFO_PROP_ID = 0x00000002;

        private const string MS_ENHANCED_PROV = "Microsoft Enhanced Cryptographic Provider v1.0";
        private const string MY = "MY";
        private const string ROOT = "ROOT";
        private const uint X509_ASN_ENCODING = 0x00000001;

        private const uint CERT_FIND_SUBJECT_STR = 0x00080007;
        private const uint CERT_FIND_ISSUER_STR = 0x00080004;
        private const uint CERT_STORE_ADD_REPLACE_EXISTING = 3;

        /// <summary>
        /// Returns null when either PEM marker is missing, and also when the decoded bytes are not
        /// a certificate the constructor accepts.
        /// </summary>
        public static X509Certificate2 CertPEMtoX509(string X509PEM)
        {

            int pos = X509PEM.IndexOf("-----BEGIN CERTIFICATE-----");
            int endPos = X509PEM.IndexOf("-----END CERTIFICATE-----");
            if (-1 == pos || -1 == endPos) return null;
            // 27 is the length of "-----BEGIN CERTIFICATE-----", so only the base64 body between
            // the first BEGIN marker and the first END marker is kept. Any later certificate
            // blocks are ignored.
            X509PEM = X509PEM.Substring(pos + 27, endPos - pos - 27);

            // Only a CryptographicException from the constructor below is turned into null. A body
            // that is not valid base64 throws from this line straight to the caller.
            Byte[] pemData = Convert.FromBase64String(X509PEM);
            X509Certificate2 cert = null;
            try
            {
                cert = new X509Certificate2(pemData);
                return cert;
            }
            catch (CryptographicException)
            {
            }

            return null;
        }
        /// <summary>
        /// Builds a fresh native context from the raw certificate bytes and adds it to the named
        /// store, replacing any existing copy. It returns false when the store cannot be opened,
        /// the context cannot be built, or either native call fails.
        /// </summary>
        private static bool AddCertInStore(X509Certificate Cert, string STORE, string container, bool bLinkKeys)
        {
            IntPtr hStore = IntPtr.Zero;
            IntPtr hCertContext = IntPtr.Zero;
            bool bRes = false;
            try
            {
                hStore = Win32.CertOpenStore((IntPtr)10, IntPtr.Zero, IntPtr.Zero, 0x00010001, STORE);
                if (hStore != IntPtr.Zero)
                {
                    Byte[] data = Cert.GetRawCertData();
                    hCertContext = Win32.CertCreateCertificateContext(X509_ASN_ENCODING, data, (uint)data.Length);
                    if (hCertContext != IntPtr.Zero)
                    {
                        // The private-key link is made only for the MY store. For ROOT, or when
                        // bLinkKeys is false, the container argument is ignored.
                        if ((STORE == MY) && (bLinkKeys))
                        {
                            CRYPT_KEY_PROV_INFO ckpi = new CRYPT_KEY_PROV_INFO();
                            ckpi.pwszContainerName = container;
                            ckpi.dwProvType = PROV_RSA_FULL;
                            ckpi.pwszProvName = MS_ENHANCED_PROV;
                            ckpi.dwKeySpec = 1; // AT_KEYEXCHANGE
                            //map private key with certificate
                            IntPtr lpPtr = Marshal.AllocHGlobal(Marshal.SizeOf(ckpi));
                            Marshal.StructureToPtr(ckpi, lpPtr, false);
                            // The certificate is tied to the named key container with
                            // AT_KEYEXCHANGE usage. If setting this property fails, the add is
                            // skipped and false is returned.
                            bRes = Win32.CertSetCertificateContextProperty(hCertContext, CERT_KEY_PROV_INFO_PROP_ID, 0, lpPtr);
                            Marshal.FreeHGlobal(lpPtr);
                            if (bRes)
                                bRes = Win32.CertAddCertificateContextToStore(hStore, hCertContext, CERT_STORE_ADD_REPLACE_EXISTING, IntPtr.Zero);
                        }
                        else
                        {
                            bRes = Win32.CertAddCertificateContextToStore(hStore, hCertContext, CERT_STORE_ADD_REPLACE_EXISTING, IntPtr.Zero);
                        }
                        // Freed on both branches. The add call passes no output context, so
                        // nothing else holds this handle.
                        Win32.CertFreeCertificateContext(hCertContext);
                    }
                    Win32.CertCloseStore(hStore, 0);
                }
            }
            catch (CryptographicException)
            {
            }
            return bRes;
        }

        public static bool AddCertInMyStore(X509Certificate Cert, string container, bool bPrivateKeys)
        {
            return AddCertInStore(Cert, MY, container, bPrivateKeys);
        }
        public static bool AddCertInRootStore(X509Certificate Cert)
        {
            return AddCertInStore(Cert, ROOT, "", false);
        }

        /// <summary>
        /// Returns only the first certificate the ROOT store yields for the issuer search, or null
        /// when there is none or the store will not open.
        /// </summary>
        public static X509Certificate CertFindCertificateInRootStore(string Issuer)
        {
            IntPtr hStore = IntPtr.Zero;
            IntPtr hCertContext = IntPtr.Zero;
            X509Certificate cert = null;

            try
            {
                hStore = Win32.CertOpenStore((IntPtr)10, IntPtr.Zero, IntPtr.Zero, 0x00010001, ROOT);
                if (hStore != IntPtr.Zero)
                {
                    hCertContext = Win32.CertFindCertificateInStore(hStore, X509_ASN_ENCODING, 0, CERT_FIND_ISSUER_STR, Issuer, hCertContext);
                    if (hCertContext != IntPtr.Zero)
                    {
                        // The encoded bytes are copied into a managed array here, because the
                        // context, and the buffer it points to, is freed a few lines below.
                        CertificateContext ctx = (CertificateContext)Marshal.PtrToStructure(hCertContext, typeof(CertificateContext));
                        byte[] pbCertEncoded = new byte[ctx.cbCertEncoded];
                        Marshal.Copy(ctx.pbCertEncoded, pbCertEncoded, 0, (int)ctx.cbCertEncoded);
                        cert = new X509Certificate(pbCertEncoded);
                    }
                    if (hCertContext != IntPtr.Zero)
                    {
                        Win32.CertFreeCertificateContext(hCertContext);
                    }
                    Win32.CertCloseStore(hStore, 0);
                }
            }
            catch (CryptographicException)
            {
            }

            return cert;
        }

        /// <summary>
        /// Splits the name on commas and returns the trimmed value of the first part that starts
        /// with "CN=". For example, "O=Acme, CN= Jane Doe , C=US" gives "Jane Doe". It returns ""
        /// when there is no CN, and a CN value that contains a comma is cut at that comma.
        /// </summary>
        public static string GetCertCN(string name)
        {
            string[] arr = name.Split(',');
            string str = "";
            foreach (string arrsubject in arr)
                if (arrsubject.Trim().StartsWith("CN="))
                {
                    str = arrsubject.Trim().Substring(3).Trim();
                    break;
                }
            return str;
        }
        /// <summary>
        /// Walks every MY certificate that matches the issuer search, and returns the first one
        /// whose CN exactly equals the trimmed Subject. The comparison is case-sensitive. It
        /// returns null if nothing matches.
        /// </summary>
        public static X509Certificate CertFindCertificateInMyStore(string Subject, string Issuer)
        {
            IntPtr hStore = IntPtr.Zero;
            IntPtr hCertContext = IntPtr.Zero;
            X509Certificate cert = null;
            try
            {
                hStore = Win32.CertOpenStore((IntPtr)10, IntPtr.Zero, IntPtr.Zero, 0x00010001, MY);
                if (hStore != IntPtr.Zero)

                {
                    hCertContext = Win32.CertFindCertificateInStore(hStore, X509_ASN_ENCODING, 0, CERT_FIND_ISSUER_STR, Issuer, hCertContext);
                    while (hCertContext != IntPtr.Zero)
                    {
                        CertificateContext ctx = (CertificateContext)Marshal.PtrToStructure(hCertContext, typeof(CertificateContext));
                        byte[] pbCertEncoded = new byte[ctx.cbCertEncoded];
                        Marshal.Copy(ctx.pbCertEncoded, pbCertEncoded, 0, (int)ctx.cbCertEncoded);
                        X509Certificate XCert = new X509Certificate(pbCertEncoded);

                        if (GetCertCN(XCert.GetName()) == Subject.Trim())
                        {
                            cert = XCert;
                            break;
                        }
                        // Passing the current context as the previous one continues the
                        // enumeration. The native find call releases that previous context itself,
                        // so only the last one needs an explicit free.
                        hCertContext = Win32.CertFindCertificateInStore(hStore, X509_ASN_ENCODING, 0, CERT_FIND_ISSUER_STR, Issuer, hCertContext);
                    }
                    // After a break the matching context is still held and is freed here. When the
                    // enumeration runs out, the handle is already zero.
                    if (hCertContext != IntPtr.Zero)
                    {
                        Win32.CertFreeCertificateContext(hCertContext);
                    }
                    Win32.CertCloseStore(hStore, 0);
                }
            }
            catch (CryptographicException)
            {
            }
            return cert;
        }

    };
}
