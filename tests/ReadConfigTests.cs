/*
 * Tests ReadConfig on config files it must decrypt: a full file, one with most nodes missing, a
 * wrong pass phrase and text that is not base64.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SigUtil;
using Xunit;

public class ReadConfigTests
{
    const string PassPhrase = "config pass phrase";

    // Encrypts the XML the way ReadConfig decrypts it: 3DES-ECB, PKCS7, key = MD5 of the pass phrase, base64.
    static string WriteConfig(string xml)
    {
        // MD5 gives 16 bytes, which TripleDES takes as a two-part key; ECB uses no IV, so only the
        // pass phrase must match.
        var tdes = new TripleDESCryptoServiceProvider
        {
            Key = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(PassPhrase)),
            Mode = CipherMode.ECB,
            Padding = PaddingMode.PKCS7
        };
        byte[] plain = Encoding.UTF8.GetBytes(xml);
        string path = Path.GetTempFileName();
        File.WriteAllText(path, Convert.ToBase64String(tdes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length)));
        return path;
    }

    [Fact]
    public void ReadsEveryProperty()
    {
        string path = WriteConfig(
            "<pDocSDKConfig><DeviceSequence><LicenseRequired>TRUE</LicenseRequired><TopazRemote>true</TopazRemote>" +
            "<SupportedDevices>a;b</SupportedDevices></DeviceSequence><TabletDisplays>" +
            "<Display><Name>n1</Name><Id>i1</Id><Size>s1</Size></Display>" +
            "<Display><Name>n2</Name><Id>i2</Id><Size>s2</Size></Display></TabletDisplays></pDocSDKConfig>");
        var config = new ReadConfig();

        // ErrorMessage is the assertion's message, so a failed read shows why.
        Assert.True(config.ReadConfigInfo(path, PassPhrase), config.ErrorMessage);
        // LicenseRequired reads "TRUE" while TopazRemote reads "true", so both cases count as
        // true.
        Assert.True(config.LicenseRequired);
        Assert.True(config.TopazRemote);
        // SupportedDevices splits on semicolons, and each Display becomes one row of Name, Id and
        // Size in a two-dimensional array.
        Assert.Equal(new[] { "a", "b" }, config.SupportedDevices);
        Assert.Equal(new[,] { { "n1", "i1", "s1" }, { "n2", "i2", "s2" } }, config.TabletDisplays);
        File.Delete(path);
    }

    [Fact]
    public void MissingLicenseNodeStillRequiresALicense()
    {
        string path = WriteConfig("<pDocSDKConfig><DeviceSequence /></pDocSDKConfig>");
        var config = new ReadConfig();

        Assert.True(config.ReadConfigInfo(path, PassPhrase));
        // Absent nodes leave TopazRemote false and both lists null, while a license is still
        // required.
        Assert.True(config.LicenseRequired);
        Assert.False(config.TopazRemote);
        Assert.Null(config.SupportedDevices);
        Assert.Null(config.TabletDisplays);
        File.Delete(path);
    }

    [Fact]
    public void WrongKeyOrTextThatIsNotBase64Fails()
    {
        string path = WriteConfig("<pDocSDKConfig />");
        var config = new ReadConfig();
        // A different pass phrase gives a different MD5 key, so the ciphertext no longer decrypts
        // to the XML and the read fails.
        Assert.False(config.ReadConfigInfo(path, "another pass phrase"));
        Assert.NotEqual("", config.ErrorMessage);

        File.WriteAllText(path, "not base64 !");
        config = new ReadConfig();
        Assert.False(config.ReadConfigInfo(path, PassPhrase));
        Assert.Contains("Error occured while reading the config file", config.ErrorMessage);
        File.Delete(path);
    }
}
