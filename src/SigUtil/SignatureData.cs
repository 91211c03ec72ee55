using System;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;

namespace SigUtil
{
    /// <summary>
    /// A signature blob: UInt16 pad width, UInt16 pad height, Int32 length K of the wrapped
    /// session key, K key bytes, then the pen data (integers little-endian). The pen data is a
    /// run of strokes, each a UInt16 point count N followed by N points of UInt16 x, UInt16 y.
    /// </summary>
    public class SignatureData
    {
        private const int HeaderSize = 8;

        private ushort _padWidth;
        private ushort _padHeight;
        private byte[] _rawData;

        public SignatureData(byte[] sigBytes)
        {
            if (sigBytes == null || sigBytes.Length < HeaderSize)
                throw new ArgumentException("The signature blob is shorter than its header.");
            _padWidth = BitConverter.ToUInt16(sigBytes, 0);
            _padHeight = BitConverter.ToUInt16(sigBytes, 2);
            int keyLength = BitConverter.ToInt32(sigBytes, 4);
            if (keyLength < 0 || keyLength > sigBytes.Length - HeaderSize)
                throw new ArgumentException("The signature blob's key length is out of range.");
            _rawData = new byte[sigBytes.Length - HeaderSize - keyLength];
            Array.Copy(sigBytes, HeaderSize + keyLength, _rawData, 0, _rawData.Length);
        }

        /// <summary>
        /// The pen data, after the header and the key.
        /// </summary>
        public byte[] RawDataBytes
        {
            get { return _rawData; }
        }

        /// <summary>
        /// A blob with the pad size of unencryptedSigBytes, the encrypted key and the encrypted
        /// data in place of the pen data.
        /// </summary>
        public byte[] RebuildSigBlob(byte[] encryptedData, byte[] unencryptedSigBytes, byte[] encryptedKey)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(unencryptedSigBytes, 0, 4);
            writer.Write(encryptedKey.Length);
            writer.Write(encryptedKey);
            writer.Write(encryptedData);
            writer.Flush();
            return stream.ToArray();
        }

        /// <summary>
        /// Draws the strokes of rawData into a width x height bitmap, or returns null when there
        /// are no points. Without bCenter the pad area is scaled from the top-left corner; with
        /// it, the strokes' bounding box is scaled to fit and centred. With bMaxUpScaleFactor the
        /// scale stays at most fUpScalePercent / 100.
        /// </summary>
        public Bitmap GetSignatureImage(byte[] rawData, Color lncolor, Color bkcolor, int width, int height, bool bCenter, bool bTransparency, bool bMaxUpScaleFactor, float fUpScalePercent)
        {
            List<Point[]> strokes = ReadStrokes(rawData);
            int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
            foreach (Point[] stroke in strokes)
                foreach (Point p in stroke)
                {
                    minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
                    maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
                }
            if (minX == int.MaxValue)
                return null;

            float areaWidth = bCenter ? maxX - minX + 1 : Math.Max((int)_padWidth, 1);
            float areaHeight = bCenter ? maxY - minY + 1 : Math.Max((int)_padHeight, 1);
            float scale = Math.Min(width / areaWidth, height / areaHeight);
            if (bMaxUpScaleFactor)
                scale = Math.Min(scale, fUpScalePercent / 100f);
            float offsetX = 0, offsetY = 0;
            if (bCenter)
            {
                offsetX = (width - areaWidth * scale) / 2 - minX * scale;
                offsetY = (height - areaHeight * scale) / 2 - minY * scale;
            }

            Bitmap image = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(image))
            using (Pen pen = new Pen(lncolor, 2f))
            using (Brush brush = new SolidBrush(lncolor))
            {
                g.Clear(bTransparency ? Color.Transparent : bkcolor);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                pen.StartCap = pen.EndCap = LineCap.Round;
                foreach (Point[] stroke in strokes)
                {
                    PointF[] points = new PointF[stroke.Length];
                    for (int i = 0; i < stroke.Length; i++)
                        points[i] = new PointF(stroke[i].X * scale + offsetX, stroke[i].Y * scale + offsetY);
                    if (points.Length > 1)
                        g.DrawLines(pen, points);
                    else if (points.Length == 1)
                        g.FillEllipse(brush, points[0].X - 1, points[0].Y - 1, 2, 2);
                }
            }
            return image;
        }

        private static List<Point[]> ReadStrokes(byte[] rawData)
        {
            List<Point[]> strokes = new List<Point[]>();
            int pos = 0;
            while (pos + 2 <= rawData.Length)
            {
                int count = BitConverter.ToUInt16(rawData, pos);
                pos += 2;
                if (pos + count * 4 > rawData.Length)
                    throw new ArgumentException("The pen data ends inside a stroke.");
                Point[] stroke = new Point[count];
                for (int i = 0; i < count; i++, pos += 4)
                    stroke[i] = new Point(BitConverter.ToUInt16(rawData, pos), BitConverter.ToUInt16(rawData, pos + 2));
                strokes.Add(stroke);
            }
            return strokes;
        }
    }
}
