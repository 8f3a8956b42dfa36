using System;
using Contracts;
using Encoder;
using QRLib.Data;
using Xunit;

namespace QRLib.Tests
{
    public class QrCodePrefixTests
    {
        private const string XML = "<Страница><Доходы><Доход>100</Доход></Доходы></Страница>";

        /// <summary>
        /// Builds a code and parses its string back, so the prefix is seen as a scanner would
        /// return it.
        /// </summary>
        private static QrCodePrefix code(string data, ZipType zipType, byte number, byte count)
        {
            var info = new QrCodeInfo(data, 1, 1, 1, 1, "4510123456", null, false, DateTime.Now);
            return QrCodePrefix.Parse(new QrCodePrefix(info, zipType, number, count).QrCodeString);
        }

        [Fact]
        public void UnzipManyRejectsPartsOfTwoArchivers()
        {
            var packed = new EncodeHelper().ZipString(XML);
            var part1 = code(packed.Substring(0, 5), ZipType.Encode, 1, 2);
            // Parts of one packed string labelled with two different archivers must be rejected,
            // not joined.
            var part2 = code(packed.Substring(5), ZipType.EncodeGZip, 2, 2);

            Assert.Throws<InvalidOperationException>(() => QrCodePrefix.UnzipMany(part1, part2));
        }

        [Fact]
        public void UnzipManyFallsBackToOtherArchivers()
        {
            // The prefix names GZip, but the data was packed by EncoderGZip. UnzipMany still
            // recovers the text by trying other archivers.
            var packedByEncoderGZip = code(new EncoderGZip().ZipString(XML), ZipType.GZip, 1, 1);

            Assert.Equal(XML, QrCodePrefix.UnzipMany(packedByEncoderGZip).Data);
        }
    }
}
