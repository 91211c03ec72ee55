/*
 * Offers three operations through ISigGenerateInterface: turning raw signature bytes into an
 * encrypted Base64 blob, rendering the same bytes as a Base64 PNG, and fetching a per-user
 * identifier kept in the registry. Each signature method builds a fresh SignatureData from the
 * caller's bytes, logs every step through the kernel32 OutputDebugString import, and returns null
 * instead of throwing. The object holds no state; the stored registry value is what keeps the
 * identifier the same across calls.
 */
using System;
using System.IO;
using System.Security;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace SigUtil
{
   public class SigGenerate: ISigGenerateInterface
   {
    #region DLL import

        //Write Debug information in the system console
        [DllImport("kernel32.dll", EntryPoint = "OutputDebugString", CharSet = CharSet.Auto)]
        public static extern void OutputDebugString(string message);


        #endregion

        /*=============================================
        DESCRIPTION:
            Purpose of this method is to get encrypted sig blob.
        RETURNS:
            SigString
        =============================================*/
   		/*=============================================
        Primary Methods
        =============================================*/
        /* **********************************************************
			String GetEncryptedSignBlob()
		********************************************************** */
        public string GetEncryptedSignBlob(Byte[] UnencryptedSigBytes)
		{
			// Encrypts the parsed signature data with AES for the holder of the certificate taken
			// from CertFile, then places the ciphertext and the exported key material into a
			// rebuilt blob. A failed certificate import or any exception yields null rather than a
			// partial blob.
			try
			{
                OutputDebugString("SigUtil :: In GetEncryptedSignBlob ");

				OutputDebugString("SigUtil :: GetEncryptedSignBlob :: Before calling Init");
                SignatureData sigData = new SignatureData(UnencryptedSigBytes);

				OutputDebugString("SigUtil :: GetEncryptedSignBlob :: Before calling CryptoRSA");
				CryptoRSA Rsa = new CryptoRSA();

				OutputDebugString("SigUtil :: GetEncryptedSignBlob :: Before getting key bytes from the certificate");
                Byte[] pemBytes = CertFile.SigExtractPublicKey;

				OutputDebugString("SigUtil :: GetEncryptedSignBlob :: Before getting x509Certificate object from the key bytes");
				// X509Certificate throws if the bytes are not a certificate, and the catch below
				// turns that into null.
				X509Certificate cert = new X509Certificate(pemBytes);

				OutputDebugString("SigUtil :: GetEncryptedSignBlob :: Before calling ImportRemoteCertificate");
				bool bRet = Rsa.ImportRemoteCertificate(cert);

				if(bRet)
				{
                    OutputDebugString("SigUtil :: GetEncryptedSignBlob :: Before calling Encrypt_AES");
                    Byte[] encryptedData = Rsa.Encrypt_AES(sigData.RawDataBytes);

                    OutputDebugString("SigUtil :: GetEncryptedSignBlob :: Before calling ExportSessionKeyIV_AES");
                    // Called on the same CryptoRSA instance that encrypted the data, after
                    // Encrypt_AES.
                    Byte[] encryptedKey = Rsa.ExportSessionKeyIV_AES();

                    OutputDebugString("SigUtil :: GetEncryptedSignBlob :: Before calling RebuildSignBlob");
                    // Receives the ciphertext, the caller's original bytes and the exported key
                    // together; its result is what gets Base64-encoded.
                    Byte[] encryptedSigBlobBytes = sigData.RebuildSigBlob(encryptedData, UnencryptedSigBytes, encryptedKey);

                    OutputDebugString("SigUtil :: GetEncryptedSignBlob :: Before converting the encrypted bytes to Base64");
                    string encryptedSigBlob64 = Convert.ToBase64String(encryptedSigBlobBytes);

                    OutputDebugString("SigUtil :: Out GetEncryptedSignBlob ");

					return encryptedSigBlob64;
				}
				else
				{
					OutputDebugString("SigUtil :: GetEncryptedSignBlob :: Unable to import the certificate");

					return null;
				}
			}
			catch(Exception e)
			{
				OutputDebugString("SigUtil :: EncryptedSignBlob ERROR = " + e.Message);

				return null;
			}
		}
        /* **********************************************************
			string GetSignatureImageData()
		********************************************************** */
        public string GetSignatureImageData(Byte[] UnencryptedSigBytes, Color lncolor, Color bkcolor, int width, int height, bool bCenter, bool bTransparency, bool bMaxUpScaleFactor, float fUpScalePercent)
		{
			// Renders the signature with the given colours, size, centring, transparency and
			// scaling options, saves it as PNG in memory and returns those bytes as Base64. A null
			// bitmap or any exception gives null.
			try
			{
                OutputDebugString("SignUtil :: In GetSignatureImageData");

				OutputDebugString("SignUtil :: GetSignatureImageData :: Before calling Init");
			  SignatureData sigData = new SignatureData(UnencryptedSigBytes);

				OutputDebugString("SignUtil :: GetSignatureImageData :: Before calling GetSignatureImage");
                Bitmap image = sigData.GetSignatureImage(sigData.RawDataBytes, lncolor, bkcolor, width, height, bCenter, bTransparency, bMaxUpScaleFactor, fUpScalePercent);

				if(image != null)
				{
					MemoryStream stream = new MemoryStream();
					image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
					// ToArray copies the bytes out, so closing the stream next leaves png intact.
					byte[] png = stream.ToArray();
					stream.Close();
					image.Dispose();

					string sigImageData = System.Convert.ToBase64String(png);
					OutputDebugString("SignUtil :: Out GetSignatureImageData");
					return sigImageData;
				}		
				else
				{
					OutputDebugString("SigUtil :: GetSignatureImageData :: Unable to generate the BITMAP image from GetSignatureImage");
					return null;
				}
			}
			catch(Exception e)
			{
				OutputDebugString("SigUtil :: GetSignatureImageData ERROR = " + e.Message);
				return null;
			}
		}

        /// <summary>
        /// Returns a GUID string kept under the current user's registry key. A missing key is
        /// created with a new GUID, a key without the pDocGUID value gets one, and otherwise the
        /// stored value is read. Registry exceptions are not caught here and reach the caller.
        /// </summary>
        public string GetpDocGUID()
        {
            string strSubKey = "Software\\pDoc SigCapture SDK";
            RegistryKey hkcu = Registry.CurrentUser;
            // Opened writable so the branch for a missing value can store a GUID through the same
            // handle.
            RegistryKey subKey = hkcu.OpenSubKey(strSubKey, true);
            string strGUID = string.Empty;
            if (subKey == null)
            {
                Guid guid = Guid.NewGuid();
                strGUID = guid.ToString();
                subKey = hkcu.CreateSubKey(strSubKey);
                if (subKey == null)
                {
                    // If the key cannot be created, an empty string is returned and nothing is
                    // stored.
                    return string.Empty;
                }
                subKey.SetValue("pDocGUID", strGUID);
            }
            else if (subKey.GetValue("pDocGUID", null) == null)
            {
                strGUID = Guid.NewGuid().ToString();
                subKey.SetValue("pDocGUID", strGUID);
            }
            else
            {
                // ToString returns the text form of the stored value, even when it is not a
                // string.
                strGUID = subKey.GetValue("pDocGUID", string.Empty).ToString();
            }
            subKey.Close();
            return strGUID;
        }

    }   
}
