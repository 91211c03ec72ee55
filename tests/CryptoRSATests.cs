/*
 * Tests CryptoRSA by pairing instances that swap public keys. The tests then move 3DES and AES
 * session keys, sign and verify, export and import keys, and read algorithm names and random
 * values.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using SigUtil;
using Xunit;

public class CryptoRSATests
{
    /// <summary>
    /// At 44 UTF-8 bytes the text spans several 3DES and AES blocks, so padding and chaining across
    /// blocks are exercised.
    /// </summary>
    static readonly byte[] Plain = Encoding.UTF8.GetBytes("signature pen data, more than one block long");

    // Two parties, each holding the other's public key.
    static void Pair(out CryptoRSA sender, out CryptoRSA receiver)
    {
        sender = new CryptoRSA();
        receiver = new CryptoRSA();
        Assert.True(sender.ImportRemotePublicKey(receiver.ExportPublicKey()));
        Assert.True(receiver.ImportRemotePublicKey(sender.ExportPublicKey()));
    }

    [Fact]
    public void SessionKeysCarryTheDataAcross()
    {
        Pair(out CryptoRSA sender, out CryptoRSA receiver);
        // Without an imported session key, Decrypt returns null and sets ErrorMessage instead of
        // throwing.
        Assert.Null(receiver.Decrypt(sender.Encrypt(Plain)));
        Assert.Equal("3DES remote session key not available", receiver.ErrorMessage);

        // The 3DES key and IV travel separately, while AES exports its key and IV as one blob.
        Assert.True(receiver.ImportRemoteSessionKey(sender.ExportSessionKey(), sender.ExportSessionIV()));
        Assert.Equal(Plain, receiver.Decrypt(sender.Encrypt(Plain)));

        Assert.True(receiver.ImportRemoteSessionKey_AES(sender.ExportSessionKeyIV_AES()));
        Assert.Equal(Plain, receiver.Decrypt_AES(sender.Encrypt_AES(Plain)));

        Assert.Equal(Plain, receiver.Unwrap(sender.Wrap(Plain)));
    }

    [Fact]
    public void SignaturesVerifyAndFailOnAChangedByte()
    {
        Pair(out CryptoRSA signer, out CryptoRSA verifier);
        byte[] hash = SHA1.Create().ComputeHash(Plain);
        byte[] changed = (byte[])Plain.Clone();
        // One flipped bit in the first byte must make every verify call below fail, both on the
        // data and on its SHA-1 hash.
        changed[0] ^= 1;
        byte[] changedHash = SHA1.Create().ComputeHash(changed);

        byte[] signature = signer.Sign(Plain);
        Assert.True(verifier.Verify(Plain, signature));
        Assert.False(verifier.Verify(changed, signature));

        signature = signer.SignHash(hash);
        Assert.True(verifier.VerifyHash(hash, signature));
        Assert.False(verifier.VerifyHash(changedHash, signature));

        signature = signer.PKCS1SignHash(hash);
        Assert.True(verifier.PKCS1VerifyHash(hash, signature));
        Assert.False(verifier.PKCS1VerifyHash(changedHash, signature));
    }

    [Fact]
    public void KeysExportAndImportAsBlobAndXML()
    {
        var original = new CryptoRSA();
        var copy = new CryptoRSA();
        var other = new CryptoRSA();
        // ExportKey's second flag picks XML over a binary blob, as ImportKey's does. Its first
        // flag includes the private key: copy can later unwrap, so it received one.
        Assert.True(copy.ImportKey(original.ExportKey(true, false), false));
        Assert.True(other.ImportKey(original.ExportKey(true, true), true));
        Assert.Contains("<RSAKeyValue>", Encoding.UTF8.GetString(original.ExportKey(false, true)));

        Assert.True(other.ImportRemotePublicKey(copy.ExportPublicKey()));
        // Only copy's public key was given to other, so this round trip shows that Wrap uses the
        // remote public key and Unwrap the instance's own private key.
        Assert.Equal(Plain, copy.Unwrap(other.Wrap(Plain)));
        Assert.False(other.ImportKey(new byte[] { 1, 2, 3 }, false));
        Assert.NotEqual("", other.ErrorMessage);
    }

    [Fact]
    public void AlgorithmsAndRandomValues()
    {
        var rsa = new CryptoRSA();
        Assert.Equal("RSA (1024)", rsa.GetAlgorithm_PKI());
        Assert.Equal("3DES (192)", rsa.GetAlgorithm_Session());
        Assert.Equal("AES (256)", rsa.GetAlgorithm_Session_AES());
        Assert.Equal(20, CryptoRSA.GetRandomBytes(20).Length);
        // GetURN gives exactly the requested number of ASCII letters and digits.
        Assert.Matches("^[a-zA-Z0-9]{12}$", CryptoRSA.GetURN(12));
    }
}
