using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;
using ZXing;

namespace QRLib.Tests
{
    /// <summary>
    /// Сканер: читает изображения qr-кодов ZXing-ом, как строки windows-1251
    /// </summary>
    internal static class QrScanner
    {
        public static string Scan(byte[] image)
        {
            var reader = new BarcodeReader();
            // The codes hold text as windows-1251 bytes. Without this charset, ZXing may pick
            // another encoding and Cyrillic text would not match.
            reader.Options.CharacterSet = "windows-1251";
            reader.Options.PossibleFormats = new[] { BarcodeFormat.QR_CODE };
            using (var bitmap = new Bitmap(new MemoryStream(image)))
            {
                var result = reader.Decode(bitmap);
                // An unreadable image fails the test here instead of returning null text.
                Assert.NotNull(result);
                return result.Text;
            }
        }

        public static string[] ScanAll(IEnumerable<byte[]> images)
        {
            return images.Select(Scan).ToArray();
        }
    }
}
