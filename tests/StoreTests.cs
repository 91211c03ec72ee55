/*
 * Tests CertStore, KeyContainers and CryptoRSA against Mono's file-backed stores: PEM and CN
 * parsing, root and personal store lookups, signing through a container-linked certificate,
 * container listing and deletion, and PKCS#10 subjects. xUnit builds a new instance per test, so
 * the constructor snapshots the folders and Dispose deletes only files added since.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Mono.Security;
using SigUtil;
using Xunit;
using MonoX509 = Mono.Security.X509;

// The certificate and key stores that the Windows API stand-in shares with Mono. Every test leaves
// them as it found them; they run one after another in this class.
public class StoreTests : IDisposable
{
    /// <summary>
    /// Mono keeps its certificate stores and key pairs as files under this folder of the user's
    /// application data.
    /// </summary>
    static readonly string Mono = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono");
    static readonly string[] Folders = { "certs/My", "certs/Trust", "keypairs" };
    readonly Dictionary<string, string[]> before = new Dictionary<string, string[]>();
    /// <summary>
    /// Thirty-two hex digits are appended to names, so lookups match only this test's certificates
    /// and containers, whatever else the stores hold.
    /// </summary>
    readonly string tag = Guid.NewGuid().ToString("N");

    public StoreTests()
    {
        foreach (string folder in Folders)
            before[folder] = Files(folder);
    }

    public void Dispose()
    {
        foreach (string folder in Folders)
            foreach (string file in Files(folder).Except(before[folder]))
                File.Delete(file);
    }

    static string[] Files(string folder)
    {
        string dir = Path.Combine(Mono, folder);
        // A folder that doesn't exist yet counts as empty, so files created in it later are still
        // seen as new.
        return Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0];
    }

    static byte[] Certificate(string subject, string issuer, AsymmetricAlgorithm subjectKey, RSA issuerKey)
    {
        var builder = new MonoX509.X509CertificateBuilder(3)
        {
            SerialNumber = new byte[] { 1, (byte)Environment.TickCount, 3 },
            IssuerName = issuer,
            SubjectName = subject,
            NotBefore = DateTime.UtcNow.AddDays(-1),
            NotAfter = DateTime.UtcNow.AddDays(1),
            SubjectPublicKey = subjectKey,
            Hash = "SHA256"
        };
        // The certificate carries subjectKey's public part and is signed with issuerKey; the DER
        // bytes are returned.
        return builder.Sign(issuerKey);
    }

    static byte[] Certificate(string subject, string issuer)
    {
        return Certificate(subject, issuer, new RSACryptoServiceProvider(1024), new RSACryptoServiceProvider(1024));
    }

    [Fact]
    public void PEMTextGivesTheCertificate()
    {
        byte[] der = Certificate("CN=pem", "CN=pem issuer");
        string pem = "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n";

        Assert.Equal(der, CertStore.CertPEMtoX509(pem).RawData);
        Assert.Null(CertStore.CertPEMtoX509(Convert.ToBase64String(der)));
        // The first CN's value is returned with its spaces trimmed, so a later CN is ignored; no
        // CN gives an empty string.
        Assert.Equal("Foo", CertStore.GetCertCN("O=Bar, CN= Foo , CN=Baz"));
        Assert.Equal("", CertStore.GetCertCN("O=Bar"));
    }

    [Fact]
    public void RootStoreFindsByPartOfTheIssuer()
    {
        byte[] der = Certificate("CN=root " + tag, "CN=Root Issuer " + tag + ", O=SigUtil Tests");

        Assert.True(CertStore.AddCertInRootStore(new X509Certificate(der)));
        Assert.True(CertStore.AddCertInRootStore(new X509Certificate(der)));
        // Adding the same certificate twice succeeds both times yet leaves one new file in the
        // trust folder.
        Assert.Single(Files("certs/Trust").Except(before["certs/Trust"]));
        // The upper-cased part of the issuer still matches, so the search is case-insensitive and
        // needs no full name.
        Assert.Equal(der, CertStore.CertFindCertificateInRootStore("root issuer " + tag.ToUpper()).GetRawCertData());
        Assert.Null(CertStore.CertFindCertificateInRootStore("no such issuer " + tag));
    }

    [Fact]
    public void MyStoreFindsBySubjectCNAmongTheIssuersCertificates()
    {
        string issuer = "CN=My Issuer " + tag;
        byte[] first = Certificate("CN=first " + tag, issuer), second = Certificate("CN=second " + tag, issuer);
        Assert.True(CertStore.AddCertInMyStore(new X509Certificate(first), "", false));
        Assert.True(CertStore.AddCertInMyStore(new X509Certificate(second), "", false));

        Assert.Equal(first, CertStore.CertFindCertificateInMyStore("first " + tag, "my issuer " + tag).GetRawCertData());
        // A leading space and a differently cased issuer still find the second certificate; an
        // unknown subject under the same issuer gives null.
        Assert.Equal(second, CertStore.CertFindCertificateInMyStore(" second " + tag, "My Issuer " + tag).GetRawCertData());
        Assert.Null(CertStore.CertFindCertificateInMyStore("third " + tag, "My Issuer " + tag));
    }

    [Fact]
    public void KeyContainerCertificateSignsByThumbprint()
    {
        // Mono's store (btls) drops a certificate's private key when one of the key's values starts
        // with a zero byte (it encodes it as non-minimal DER); such a key is made anew.
        string container;
        CryptoRSA owner;
        RSAParameters key;
        do
        {
            // A fresh container name on each pass gives a fresh key; the files of discarded
            // containers are removed by Dispose with the rest.
            container = "SigUtil test " + Guid.NewGuid().ToString("N");
            owner = new CryptoRSA(container, CspProviderFlags.NoFlags);
            Assert.NotNull(owner.ExportPublicKey());
            key = owner.GetPrivRSA().ExportParameters(true);
        } while (new[] { key.D, key.P, key.Q, key.DP, key.DQ, key.InverseQ }.Any(value => value[0] == 0));
        // Self-signed with the container's key, so signatures made through the certificate check
        // against the key it carries.
        byte[] der = Certificate("CN=signer " + tag, "CN=signer " + tag, owner.GetPrivRSA(), owner.GetPrivRSA());

        Assert.True(CertStore.AddCertInMyStore(new X509Certificate(der), container, true));
        byte[] data = Encoding.UTF8.GetBytes("document");
        // Given only the thumbprint, this CryptoRSA signs with the container key linked by
        // AddCertInMyStore, as the verification below shows.
        byte[] signature = new CryptoRSA(new X509Certificate2(der).Thumbprint).Sign(data);

        var verifier = new CryptoRSA();
        Assert.True(verifier.ImportRemoteCertificate(new X509Certificate(der)));
        Assert.True(verifier.Verify(data, signature));
        // A certificate whose key can't be read as RSA fails, and the earlier key is dropped.
        Assert.False(verifier.ImportRemoteCertificate(new X509Certificate(Certificate("CN=dsa " + tag, "CN=dsa " + tag, new DSACryptoServiceProvider(1024), owner.GetPrivRSA()))));
        Assert.NotEmpty(verifier.ErrorMessage);
        Assert.False(verifier.Verify(data, signature));
    }

    [Fact]
    public void KeyContainersAreFoundAndDeleted()
    {
        string container = "SigUtil test " + tag;
        Assert.NotNull(new CryptoRSA(container, CspProviderFlags.NoFlags).ExportPublicKey());
        // The MD5 of the UTF-8 name is read as a Guid, so its string shows the first three fields'
        // bytes reversed.
        string hashedName = new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(container))).ToString();

        Assert.True(KeyContainers.isKeyAvailable2(container));
        Assert.False(KeyContainers.isKeyAvailable2("no such container " + tag));
        // Mono's key files record only the hash of the container's name, and that is what is listed.
        Assert.False(KeyContainers.isKeyAvailable(container));
        Assert.True(KeyContainers.isKeyAvailable(hashedName));
        // Containers of another program keep their plain names; one listed after a shorter one is found.
        foreach (string name in new[] { "t" + tag, "t" + tag + "x" })
            File.WriteAllText(Path.Combine(Mono, "keypairs", "[1][" + name + "][-1].xml"), "<KeyPair><Properties><Container Name=\"" + name + "\" /></Properties></KeyPair>");
        Assert.True(KeyContainers.isKeyAvailable("t" + tag + "x"));

        Assert.True(KeyContainers.DeleteContainer(container, false));
        Assert.False(KeyContainers.isKeyAvailable2(container));
        Assert.False(KeyContainers.isKeyAvailable(hashedName));
        Assert.False(KeyContainers.DeleteContainer(container, false));
    }

    [Fact]
    public void SubjectNameComesFromARequest()
    {
        // A 2048-bit key makes the request's DER length fields longer than a 1024-bit key does, so
        // both forms are parsed.
        Assert.Equal("Request Subject", CryptoRSA.GetSubjectNameFromPKCS10(Request(1024)));
        Assert.Equal("Request Subject", CryptoRSA.GetSubjectNameFromPKCS10(Request(2048)));
    }

    /// <summary>
    /// Builds a DER PKCS#10 request by hand. The request info holds version 0, the subject name,
    /// the public key and an empty attribute set. It is followed by the sha1WithRSAEncryption
    /// algorithm and the signature over the info, and returned as base64 without PEM lines.
    /// </summary>
    static string Request(int bits)
    {
        var key = new RSACryptoServiceProvider(bits);
        // The public key info is borrowed from a throwaway certificate: element 6 of its
        // to-be-signed part, after version, serial, algorithm, issuer, validity and subject.
        ASN1 publicKeyInfo = new ASN1(Certificate("CN=x", "CN=x", key, key))[0][6];
        var info = new ASN1(0x30);
        info.Add(new ASN1(0x02, new byte[] { 0 }));
        info.Add(MonoX509.X501.FromString("CN=Request Subject, O=SigUtil Tests"));
        info.Add(publicKeyInfo);
        info.Add(new ASN1(0xA0));
        var algorithm = new ASN1(0x30);
        algorithm.Add(ASN1Convert.FromOid("1.2.840.113549.1.1.5"));
        algorithm.Add(new ASN1(0x05));
        var request = new ASN1(0x30);
        request.Add(info);
        request.Add(algorithm);
        // The BIT STRING's leading zero byte states that no bits are unused before the signature.
        request.Add(new ASN1(0x03, new byte[] { 0 }.Concat(key.SignData(info.GetBytes(), "SHA1")).ToArray()));

        return Convert.ToBase64String(request.GetBytes());
    }
}
