/*
 * Tests SigGenerate on hand-built blobs. The checks cover a stable GUID, strokes rendered where
 * the scaling puts them, and null for empty or short input. They also check that the encrypted
 * blob decrypts back to the pen data.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using SigUtil;
using Xunit;

public class SigGenerateTests
{
    // A captured blob: pad size, no key, then the strokes, each a point count and its points.
    internal static byte[] Blob(ushort padWidth, ushort padHeight, params ushort[][] strokes)
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write(padWidth);
        writer.Write(padHeight);
        // An Int32 zero key length, so the pen data starts right after the 8-byte header.
        writer.Write(0);
        foreach (ushort[] stroke in strokes)
        {
            // Each stroke array lists x, y pairs, so its point count is half its length: { 10, 10,
            // 90, 10 } is two points.
            writer.Write((ushort)(stroke.Length / 2));
            foreach (ushort value in stroke)
                writer.Write(value);
        }
        return stream.ToArray();
    }

    static Bitmap Png(string base64)
    {
        return new Bitmap(new MemoryStream(Convert.FromBase64String(base64)));
    }

    [Fact]
    public void GUIDIsKeptBetweenCalls()
    {
        var sig = new SigGenerate();
        string guid = sig.GetpDocGUID();

        Guid.Parse(guid);
        Assert.Equal(guid, sig.GetpDocGUID());
    }

    [Fact]
    public void RendersTheStrokesScaledFromTheTopLeft()
    {
        byte[] blob = Blob(100, 50, new ushort[] { 10, 10, 90, 10 }, new ushort[] { 50, 20, 50, 40 });

        // Scale is min(200 / 100, 100 / 50) = 2 with no offset, so the strokes land at
        // (20,20)-(180,20) and (100,40)-(100,80). Pixels (100,20) and (100,60) lie on them, and
        // (150,60) keeps the white background.
        Bitmap image = Png(new SigGenerate().GetSignatureImageData(blob, Color.Red, Color.White, 200, 100, false, false, false, 0));

        Assert.Equal(new Size(200, 100), image.Size);
        Assert.Equal(Color.Red.ToArgb(), image.GetPixel(100, 20).ToArgb());
        Assert.Equal(Color.Red.ToArgb(), image.GetPixel(100, 60).ToArgb());
        Assert.Equal(Color.White.ToArgb(), image.GetPixel(150, 60).ToArgb());
    }

    [Fact]
    public void CentresTheStrokesOnATransparentImageWithinTheUpScaleLimit()
    {
        byte[] blob = Blob(100, 50, new ushort[] { 10, 10, 20, 10, 30, 10 });

        // The points span x 10 to 30 at y 10, a 21 x 1 box. The fit scale of about 9.5 is capped
        // at 1 by the 100 percent limit, and centring draws from x 89.5 to 109.5 at y 49.5. So
        // (100,49) is blue and (80,49) stays transparent.
        Bitmap image = Png(new SigGenerate().GetSignatureImageData(blob, Color.Blue, Color.White, 200, 100, true, true, true, 100));

        Assert.Equal(0, image.GetPixel(0, 0).A);
        Assert.Equal(Color.Blue.ToArgb(), image.GetPixel(100, 49).ToArgb());
        Assert.Equal(0, image.GetPixel(80, 49).A);
    }

    [Fact]
    public void NoPointsOrAShortBlobGiveNull()
    {
        var sig = new SigGenerate();
        Assert.Null(sig.GetSignatureImageData(Blob(100, 50), Color.Red, Color.White, 200, 100, false, false, false, 0));
        // Three bytes are shorter than the 8-byte header; that gives null too, not an exception.
        Assert.Null(sig.GetSignatureImageData(new byte[] { 1, 2, 3 }, Color.Red, Color.White, 200, 100, false, false, false, 0));
    }
}

public class EncryptedSignBlobTests
{
    [Fact]
    public void OnlyTheKeyHolderReadsThePenData()
    {
        byte[] blob = SigGenerateTests.Blob(400, 200, new ushort[] { 1, 2, 3, 4 }, new ushort[] { 5, 6 });

        byte[] encrypted = Convert.FromBase64String(new SigGenerate().GetEncryptedSignBlob(blob));

        Assert.Equal(blob.Take(4), encrypted.Take(4));
        // The Int32 after the unchanged pad size gives the length of the encrypted key that
        // follows.
        int keyLength = BitConverter.ToInt32(encrypted, 4);
        var holder = new CryptoRSA();
        string keyFile = Path.Combine(Path.GetDirectoryName(typeof(EncryptedSignBlobTests).Assembly.Location), "data", "keyholder.xml");
        Assert.True(holder.ImportKey(File.ReadAllBytes(keyFile), true));
        Assert.True(holder.ImportRemoteSessionKey_AES(encrypted.Skip(8).Take(keyLength).ToArray()));
        // The bytes after the key decrypt with AES to the original pen data, which in the zero-key
        // blob starts at offset 8.
        Assert.Equal(blob.Skip(8), holder.Decrypt_AES(encrypted.Skip(8 + keyLength).ToArray()));
        Assert.Null(new SigGenerate().GetEncryptedSignBlob(new byte[] { 1, 2 }));
    }
}
