using System;
using System.Drawing.Imaging;
using System.Linq;
using System.Text;
using Common;
using Contracts;
using Encoder;
using QRLib.Data;
using QRLib.Exceptions;
using Xunit;

namespace QRLib.Tests
{
#pragma warning disable 612
    public class QrUtilsTests
    {
        private const string XML = "<Справка><ФИО>Иванов Иван Иванович</ФИО><Должность>инженер</Должность></Справка>";

        private static QrCodeInfo info(string xml)
        {
            // Section 1, page 2 of 3 in the section, 4 pages in the document, not specific.
            return new QrCodeInfo(xml, 1, 2, 3, 4, "4510123456", null, false, new DateTime(2026, 12, 3, 8, 0, 0));
        }

        [Fact]
        public void FirstPageRoundTrip()
        {
            var utils = new QrUtils();
            ErrorCorrectionLevelExternal ecl;
            int encodedLen, len0, len1, len2;
            byte size1, size2, size3;
            ZipType zipType;

            // The size check must agree with generation. Its out values are overwritten by
            // GetFirstPageQrCodes.
            Assert.True(utils.IsInSizeFirstPageQrCodes(info(XML), out ecl, out encodedLen, out zipType, out len0, out len1, out len2));
            var images = utils.GetFirstPageQrCodes(info(XML), out encodedLen, out size1, out size2, out size3, out ecl, out zipType).ToList();
            var scanned = QrScanner.ScanAll(images);

            Assert.Equal(3, images.Count);
            // A QR matrix side is 17 + 4·version, so 21..69 means versions 1 to 13.
            Assert.InRange(size1, 21, 69);
            Assert.Equal(ErrorCorrectionLevelExternal.H, ecl);
            Assert.Equal(XML, utils.ParseFirstPageQrCodesComplex(scanned).QrCodeInfo.Data);
            // The complex and plain parsers must give the same data.
            Assert.Equal(XML, utils.ParseFirstPageQrCodes(scanned).Data);
        }

        [Fact]
        public void UpperCodeRoundTrip()
        {
            var utils = new QrUtils();
            byte matrixSize;
            ErrorCorrectionLevelExternal ecl;
            int encodedLen;
            ZipType zipType;

            Assert.True(utils.IsInsizeUpperQrCode(info(XML), out matrixSize, out ecl, out encodedLen, out zipType));
            var parsed = utils.ParseUpperQrCode(QrScanner.Scan(utils.GetUpperQrCode(info(XML))));

            Assert.Equal(XML, parsed.Data);
            Assert.Equal(2, parsed.PageNumberInSection);
        }

        [Fact]
        public void LowerCodesRoundTrip()
        {
            var utils = new QrUtils();
            // 900 random letters need both lower codes, and the two must differ.
            var xml = TestData.RandomXml(900);
            ErrorCorrectionLevelExternal ecl;
            int encodedLen;
            byte size1, size2;
            ZipType zipType;

            Assert.True(utils.IsInsizeLowerQrCodes(info(xml), out ecl, out encodedLen, out zipType));
            var scanned = QrScanner.ScanAll(utils.GetLowerQrCodes(info(xml), out size1, out size2, out ecl, out zipType));

            Assert.Equal(2, scanned.Length);
            Assert.NotEqual(scanned[0], scanned[1]);
            Assert.Equal(xml, utils.ParseLowerQrCodesComplex(scanned[0], scanned[1]).QrCodeInfo.Data);
            Assert.Equal(xml, utils.ParseLowerQrCodes(scanned[0], scanned[1]).Data);
        }

        [Theory]
        [InlineData(ZipType.GZip)]
        [InlineData(ZipType.Zip)]
        [InlineData(ZipType.EncodeGZip)]
        [InlineData(ZipType.Encode)]
        public void ZipCompressedPacketsRoundTrip(ZipType zipType)
        {
            var utils = new QrUtils();
            var text = TestData.RandomXml(600);
            var docId = Guid.NewGuid();
            ErrorCorrectionLevelExternal ecl;
            int uniqCount, compressedSize;

            // The unique count predicted before generation must match the one reported by
            // generation.
            var count = utils.GetZipCompressedQrCodesUniqCount(text, docId, 4, out ecl, out compressedSize, zipType: zipType);
            var images = utils.GetZipCompressedQrCodes(text, docId, 4, out ecl, out uniqCount, out compressedSize, zipType: zipType).ToList();

            // The requested 4 codes are always produced. Between 2 and 4 of them differ, and the
            // rest repeat.
            Assert.Equal(4, images.Count);
            Assert.Equal(count, uniqCount);
            Assert.InRange(uniqCount, 2, 4);
            Assert.Equal(text, utils.UnzipQrCodes(TestData.ScanPackets(images), zipType));
        }

        [Fact]
        public void ZipCompressedPacketsInBase64RoundTrip()
        {
            // With true, the packet payload is written in Base64.
            var utils = new QrUtils(true);
            var text = TestData.RandomXml(600);
            ErrorCorrectionLevelExternal ecl;
            int uniqCount, compressedSize;

            var packets = TestData.ScanPackets(utils.GetZipCompressedQrCodes(text, Guid.NewGuid(), 4, out ecl, out uniqCount, out compressedSize));

            // The first 40 bytes of each packet are left out of the check. The rest must be Base64
            // characters only.
            Assert.All(packets, p => Assert.Matches("^[A-Za-z0-9+/=]+$", Encoding.ASCII.GetString(p, 40, p.Length - 40)));
            Assert.Equal(text, utils.UnzipQrCodes(packets));
        }

        [Fact]
        public void ZipCompressedPacketsAreChecked()
        {
            var utils = new QrUtils();
            var text = TestData.RandomXml(600);
            ErrorCorrectionLevelExternal ecl;
            int uniqCount, compressedSize;
            var packets = TestData.ScanPackets(utils.GetZipCompressedQrCodes(text, Guid.NewGuid(), 4, out ecl, out uniqCount, out compressedSize));
            var otherDocument = TestData.ScanPackets(utils.GetZipCompressedQrCodes(text, Guid.NewGuid(), 4, out ecl, out uniqCount, out compressedSize));

            // Packets of two documents cannot be mixed, a lone second packet is not enough, and
            // 1500 letters do not fit one code.
            Assert.Throws<InvalidOperationException>(() => utils.UnzipQrCodes(new[] { packets[0], otherDocument[1] }));
            Assert.Throws<InvalidOperationException>(() => utils.UnzipQrCodes(new[] { packets[1] }));
            Assert.Throws<InvalidOperationException>(() => utils.GetZipCompressedQrCodes(TestData.RandomXml(1500), Guid.NewGuid(), 1, out ecl, out uniqCount, out compressedSize).ToList());
        }

        [Fact]
        public void ParseChecksCopiesOfCodes()
        {
            var utils = new QrUtils();
            // Here empty and null input raise ArgumentException, not InvalidOperationException as
            // in OtherPageQrCodes.Parse.
            Assert.Throws<ArgumentException>(() => utils.ParseLowerQrCodesComplex("", null));

            var good = new QrCodePrefix(info(new EncodeHelper().ZipString(XML)), ZipType.Encode, 1, 1).QrCodeString;
            var broken = new QrCodePrefix(info("\u0001я"), ZipType.Encode, 1, 1).QrCodeString;
            // The codes are copies of one another. A copy that cannot be unpacked is passed over
            // and the other copy is used.
            Assert.Equal(XML, utils.ParseLowerQrCodesComplex(broken, good).QrCodeInfo.Data);

            ErrorCorrectionLevelExternal ecl;
            int encodedLen;
            byte size1, size2, size3;
            ZipType zipType;
            var scanned = QrScanner.ScanAll(utils.GetFirstPageQrCodes(info(XML), out encodedLen, out size1, out size2, out size3, out ecl, out zipType));
            // Changing the last character breaks the third code. With no good copy left, parsing
            // throws QrCodeParseException.
            scanned[2] = scanned[2].Substring(0, scanned[2].Length - 1) + "!";
            Assert.Throws<QrCodeParseException>(() => utils.ParseFirstPageQrCodesComplex(scanned));
        }

        [Fact]
        public void GetNoDictWordsGivesWordsTheDictionaryLacks()
        {
            // The tag ФИО and the surname are expected among the missing words, while the root tag
            // is in the dictionary.
            var words = new QrUtils().GetNoDictWords(XML).ToList();

            Assert.Contains("ФИО", words);
            Assert.Contains("Иванов", words);
            Assert.DoesNotContain("Справка", words);
        }

        [Fact]
        public void QrCodeByteArrayRoundTrip()
        {
            byte matrixSize;
            var image = new QrUtils().GetQRCodeByteArray("Проверка связи", 100, 100, ImageFormat.Bmp, ErrorCorrectionLevelExternal.M, out matrixSize);

            Assert.Equal("Проверка связи", QrScanner.Scan(image));
            // 25 modules per side is QR version 2 (17 + 4·2).
            Assert.Equal(25, matrixSize);
        }

        /// <summary>
        /// Код версии до 0.0.1 в старой разметке (QrCodeInfo.Parse): номера страниц по одному символу
        /// </summary>
        private static string oldCode(string packed, byte number, byte count)
        {
            // Old layout: version in 2 chars, archiver, part number and count, four page fields of
            // one char each, time mark in 8 chars, "0", passport number, then data. A leading char
            // holds the prefix length.
            var prefix = new StringBuilder();
            prefix.Append(EncodeHelper.GetCharArrayFromULongValue(CommonUtils.ConvertVersionToUShort(new Version(0, 0, 0, 30)), 2));
            prefix.Append(EncodeHelper.GetChar(QrUtils.ArcEnum[ZipType.Encode]));
            prefix.Append(EncodeHelper.GetChar(number)).Append(EncodeHelper.GetChar(count));
            prefix.Append(EncodeHelper.GetChar(1)).Append(EncodeHelper.GetChar(2)).Append(EncodeHelper.GetChar(3)).Append(EncodeHelper.GetChar(4));
            prefix.Append(EncodeHelper.GetCharArrayFromULongValue((ulong)new DateTime(2015, 1, 1).ToBinary(), 8));
            prefix.Append("0").Append("4510123456");
            var code = EncodeHelper.GetChar((byte)prefix.Length) + prefix.ToString() + packed;
            byte matrixSize;
            // The code is scanned back so the parsers get what a scanner returns.
            return QrScanner.Scan(new QrUtils().GetQRCodeByteArray(code, 170, 170, ImageFormat.Bmp, ErrorCorrectionLevelExternal.L, out matrixSize));
        }

        [Fact]
        public void CodesOfVersionsBefore001AreParsedByQrUtils()
        {
            var packed = new EncodeHelper().ZipString(XML);
            // The packed string is split after 20 chars into parts 1 and 2 of 2.
            var first = oldCode(packed.Substring(0, 20), 1, 2);
            var second = oldCode(packed.Substring(20), 2, 2);

            // Both parsers accept the old layout. The asserts show the second page field read as
            // page number and the fourth as document page count.
            var firstPage = new FirstPageQrCodes().Parse(first, second).QrCodeInfo;
            var otherPage = new OtherPageQrCodes().Parse(first, second).QrCodeInfo;

            Assert.Equal(XML, firstPage.Data);
            Assert.Equal(XML, otherPage.Data);
            Assert.Equal(2, otherPage.PageNumberInSection);
            Assert.Equal(4, otherPage.PageCountInDocument);
            Assert.Equal("4510123456", otherPage.PassportNumber);
        }
    }
#pragma warning restore 612
}
