/*
 * Turns an encrypted configuration file back into XML and copies a few settings into fields that
 * callers read through get-only properties. ReadConfigInfo reads the file and passes its text to
 * DecryptData, then hands the XML to ParseConfigXML, which overwrites the license, remote, device
 * and display fields. Until a read succeeds, LicenseRequired is true, TopazRemote is false and
 * both arrays are null.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Security.Cryptography;

namespace SigUtil
{
    public class ReadConfig
    {
        private string _errorMessage = String.Empty;
        private bool _licenseRequired = true;
        /// <summary>
        /// One row per display element and three text columns per row; it is null when the config
        /// has no displays node or has not been read.
        /// </summary>
        string[,] _tabletDisplays = null;
        bool _topazRemote = false;
        string[] _supportedDevices = null;

        public string ErrorMessage
        {
            get { return _errorMessage; }
        }

        public string[,] TabletDisplays
        {
            get { return _tabletDisplays; }
        }

        public bool LicenseRequired
        {
            get { return _licenseRequired; }
        }

        public bool TopazRemote
        {
            get { return _topazRemote; }
        }

        public String [] SupportedDevices
        {
            get { return _supportedDevices; }
        }
        /// <summary>
        /// Returns true only when the file is read, decrypts to non-empty text and parses. Any
        /// exception from reading, Base64 decoding or decryption becomes false, with the exception
        /// message in ErrorMessage.
        /// </summary>
        public bool ReadConfigInfo(string strConfigFilePath, string strDecryptKey)
        {
            try
            {
                // A null or empty path, like empty decrypted text below, returns false without
                // touching ErrorMessage, so any earlier message stays.
                if (!String.IsNullOrEmpty(strConfigFilePath))
                {
                    string strConfigData = File.ReadAllText(strConfigFilePath);

                    string strXMLData = DecryptData(strConfigData, strDecryptKey, true);

                    if (!String.IsNullOrEmpty(strXMLData))
                    {
                        if (ParseConfigXML(strXMLData) == true)
                        {
                            // Clearing the message on success keeps an old failure text from being
                            // reported after a good read.
                            _errorMessage = string.Empty;
                            return true;
                        }
                        else
                        {
                            _errorMessage = "Could not parse the config file.";    
                        }
                        return false;
                    }
                    return false;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                _errorMessage = "Error occured while reading the config file. Error is: " + e.Message;
                return false;
            }

        }

        /// <summary>
        /// Reverses Base64, then Triple DES in ECB mode with PKCS7 padding, and reads the result as
        /// UTF-8. With useHashing, the key is the 16-byte MD5 digest of the UTF-8 key string, a
        /// length Triple DES accepts whatever the passphrase length. Without it, the raw UTF-8
        /// bytes must already be 16 or 24 bytes long.
        /// </summary>
        private string DecryptData(string cipherString, string strDecryptKey, bool useHashing)
        {
            byte[] keyArray;
            // Throws FormatException if the file text is not Base64; ReadConfigInfo catches it.
            byte[] toEncryptArray = Convert.FromBase64String(cipherString);
            if (useHashing)
            {
                MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                keyArray = hashmd5.ComputeHash(UTF8Encoding.UTF8.GetBytes(strDecryptKey));
                hashmd5.Clear();
            }
            else
                keyArray = UTF8Encoding.UTF8.GetBytes(strDecryptKey);

            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            //at next statement assign the key to the crypto provider
            tdes.Key = keyArray;
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;

            ICryptoTransform cTransform = tdes.CreateDecryptor();
            // Decrypts the whole buffer in one call and removes the padding; a wrong key normally
            // fails here with a padding error.
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            tdes.Clear();
            return UTF8Encoding.UTF8.GetString(resultArray);
        }

        /// <summary>
        /// Fills all four settings from fixed paths under the pDocSDKConfig root and uses a default
        /// for each absent node. Any exception, such as malformed XML, returns false, and fields
        /// assigned before the failure keep their new values.
        /// </summary>
        private bool ParseConfigXML(string strXMLData)
        {
            try
            {
                string strTabletDisplayXPath = "pDocSDKConfig/TabletDisplays";
                string strLicenseRequiredXPath = "pDocSDKConfig/DeviceSequence/LicenseRequired";
                string strTopazRemoteXPath = "pDocSDKConfig/DeviceSequence/TopazRemote";
                string strSupportedDevicesXPath = "pDocSDKConfig/DeviceSequence/SupportedDevices";

                XmlDocument objDoc = new XmlDocument();
                // With no resolver, external resources referenced by the XML are not fetched
                // during loading.
                objDoc.XmlResolver = null;
                objDoc.LoadXml(strXMLData);

                XmlNode objNode = objDoc.SelectSingleNode(strLicenseRequiredXPath);
                if (objNode != null)
                {
                    // ToUpper makes the match case-insensitive: "true" or "True" gives true, and
                    // any other text, empty included, gives false.
                    if (objNode.InnerText.ToUpper() == "TRUE")
                    {
                        _licenseRequired = true;
                    }
                    else
                    {
                        _licenseRequired = false;
                    }
                }
                else
                {
                    //if node not available, do not allow license to be bypassed.
                    _licenseRequired = true; 
                }
                //Read topaz remote value
                 objNode = objDoc.SelectSingleNode(strTopazRemoteXPath);
                if (objNode != null)
                {
                    if (objNode.InnerText.ToUpper() == "TRUE")
                    {
                        _topazRemote = true;
                    }
                    else
                    {
                        _topazRemote = false;
                    }
                }
                else
                {
                    //if node not available, set topaz remote to false
                    _topazRemote = false;
                }
                //Read supported devices
                objNode = objDoc.SelectSingleNode(strSupportedDevicesXPath);
                if (objNode != null)
                {
                    // Empty entries are kept: "A;B;" yields three items, the last an empty string.
                    _supportedDevices = objNode.InnerText.Split(';');
                }
                else
                {
                    //if node not available, leave supported devices unset
                    _supportedDevices = null; 
                }
                //read Tablet displays
                objNode = objDoc.SelectSingleNode(strTabletDisplayXPath);
                if (objNode != null)
                {
                    _tabletDisplays = new string[objNode.ChildNodes.Count, 3];

                    for (int i = 0; i < _tabletDisplays.GetLength(0); i++)
                    {
                        for (int j = 0; j < _tabletDisplays.GetLength(1); j++)
                        {
                            // Each child of TabletDisplays becomes a row filled from its first
                            // three children, so two displays with three children each give a 2 by
                            // 3 array. A display with fewer than three children throws here, and
                            // the whole parse returns false.
                            _tabletDisplays[i, j] = objNode.ChildNodes[i].ChildNodes[j].InnerText;
                        }
                    }
                }
                else
                {
                    _tabletDisplays = null;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }
}
