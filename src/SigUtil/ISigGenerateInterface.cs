/*
 * Declares a signature generator's string-returning calls: an encrypted blob and image data made
 * from raw signature bytes, plus a GUID.
 */
using System;
using System.Drawing;

namespace SigUtil
{
    public interface ISigGenerateInterface
    {
        string GetEncryptedSignBlob(Byte[] UnencryptedSigBytes);
        string GetSignatureImageData(Byte[] UnencryptedSigBytes, Color lncolor, Color bkcolor, int width, int height, bool bCenter, bool bTransparency, bool bMaxUpScaleFactor, float fUpScalePercent);
        string GetpDocGUID();
    }
}
