using System;
using System.Linq;
using QRLib.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QRLib.Tests
{
    public class OtherPageQrCodesTests
    {
        private const string PAGE_XML = "<Страница><Доходы><Доход><Вид>Заработная плата</Вид><Величина>1200000</Величина></Доход></Доходы></Страница>";

        /// <summary>
        /// Section 1, page pageNumber of 5 in the section, 9 pages in the document, specific. The
        /// fixed time mark lets TimeMark be compared exactly after parsing.
        /// </summary>
        private static QrCodeInfo pageInfo(string xml, ushort pageNumber = 2)
        {
            return new QrCodeInfo(xml, 1, pageNumber, 5, 9, "4510123456", null, true, new DateTime(2026, 12, 2, 9, 30, 0));
        }

        [Fact]
        public void OtherPageRoundTrip()
        {
            var images = new OtherPageQrCodes().GetQrCodes(pageInfo(PAGE_XML)).ToList();
            var scanned = QrScanner.ScanAll(images);
            var parsed = new OtherPageQrCodes().Parse(scanned).QrCodeInfo;

            Assert.Equal(2, images.Count);
            // A page that fits one code still yields two images, and both are the same array
            // instance.
            Assert.Same(images[0], images[1]);
            Assert.Equal(PAGE_XML, parsed.Data);
            Assert.Equal(1, parsed.SectionNumber);
            Assert.Equal(2, parsed.PageNumberInSection);
            Assert.Equal(5, parsed.PageCountInSection);
            Assert.Equal(9, parsed.PageCountInDocument);
            Assert.True(parsed.IsSpecific);
            Assert.Equal(new DateTime(2026, 12, 2, 9, 30, 0), parsed.TimeMark);
            // The page number must also be readable from the prefix of a single scanned code, not
            // only from the parsed result.
            Assert.Equal(2, QrCodePrefix.Parse(scanned[0]).QrCodeData.Clone().PageNumberInSection);
        }

        [Fact]
        public void LargePageIsSplitInHalves()
        {
            // 1400 random letters compress poorly, so the page no longer fits one code and its two
            // images carry different halves.
            var xml = TestData.RandomXml(1400);
            var images = new OtherPageQrCodes().GetQrCodes(pageInfo(xml)).ToList();
            var scanned = QrScanner.ScanAll(images);

            Assert.NotEqual(scanned[0], scanned[1]);
            Assert.Equal(xml, new OtherPageQrCodes().Parse(scanned).QrCodeInfo.Data);
        }

#pragma warning disable 612
        [Fact]
        public void ObsoleteGetQrCodesOldParsesTheSameWay()
        {
            var images = new OtherPageQrCodes().GetQrCodesOld(pageInfo(PAGE_XML));

            Assert.Equal(PAGE_XML, new OtherPageQrCodes().Parse(QrScanner.ScanAll(images)).QrCodeInfo.Data);
        }
#pragma warning restore 612

        [Fact]
        public void ReserveDataIsSpreadOverPages()
        {
            var reserve = TestData.Reserve();
            var gathered = new ReserveData();

            // Each page carries only part of the reserve data. The parts from pages 1 to 6 are
            // merged, and the full set is checked only at the end.
            for (ushort page = 1; page <= 6; page++)
            {
                var images = new OtherPageQrCodes(reserve).GetQrCodes(pageInfo(PAGE_XML, page));
                var parsed = new OtherPageQrCodes().Parse(QrScanner.ScanAll(images));

                Assert.Equal(PAGE_XML, parsed.QrCodeInfo.Data);
                Assert.NotNull(parsed.ReserveData);
                gathered.AddExternalProperties(parsed.ReserveData);
            }

            TestData.AssertReserve(gathered);
        }

        /// <summary>
        /// Текст страницы не сжимается: резерв добавляется, пока помещается, а префикс называет архиватор, которым упакованы данные
        /// </summary>
        [Theory]
        [InlineData(365)] // один qr-код
        [InlineData(740)] // два qr-кода
        public void ReserveAttemptsKeepTheArchiverOfTheData(int length)
        {
            // AddMinutes(length) gives each case its own time mark.
            var info = new QrCodeInfo("<Страница><Текст>" + TestData.Noise(length) + "</Текст></Страница>", 1, 2, 5, 9, "4510123456", null, true, new DateTime(2026, 12, 4).AddMinutes(length));
            var scanned = QrScanner.ScanAll(new OtherPageQrCodes(TestData.Reserve()).GetQrCodes(info));
            // Both images of a one-code page carry the same part number, so grouping keeps one
            // copy of each part in scan order before joining.
            var parts = scanned.Select(QrCodePrefix.Parse).GroupBy(p => p.Number).Select(g => g.First()).ToList();

            // Unpacking with the archiver named in the first prefix must give back the page text.
            // It only can if adding the reserve left that archiver matching the data.
            Assert.StartsWith("<Страница>", parts[0].ArcItem.UnzipString(string.Concat(parts.Select(p => p.NoPrefixData))));
        }

        [Fact]
        public void ParseRejectsMissingAndMixedCodes()
        {
            // An empty string and null both count as no codes found.
            var error = Assert.Throws<InvalidOperationException>(() => new OtherPageQrCodes().Parse("", null));
            Assert.StartsWith("Не найдены qr-коды", error.Message);

            var info = pageInfo("<a/>");
            var code1 = new QrCodePrefix(info, Contracts.ZipType.Encode, 1, 2, new Version(0, 0, 2, 51)).QrCodeString;
            // The two parts differ only in the last version number, and that is enough to reject
            // them.
            var code2 = new QrCodePrefix(info, Contracts.ZipType.Encode, 2, 2, new Version(0, 0, 2, 52)).QrCodeString;
            error = Assert.Throws<InvalidOperationException>(() => new OtherPageQrCodes().Parse(code1, code2));
            Assert.Equal("Qr-коды собраны в разных версиях программы", error.Message);
        }

        [Fact]
        public void GetQrCodesRejectsWhatCannotBePacked()
        {
            // The page already holds content inside r, so reserve data cannot be added. The
            // message quotes the empty r element.
            var withReserve = pageInfo("<Страница><r><fio>Петров</fio></r></Страница>");
            var error = Assert.Throws<InvalidOperationException>(() => new OtherPageQrCodes(TestData.Reserve()).GetQrCodes(withReserve).ToList());
            Assert.Contains("<r></r>", error.Message);

            // 3000 random letters exceed the limit. CheckIsInSize reports false, while GetQrCodes
            // throws. ToList forces enumeration so the error surfaces inside Assert.Throws.
            var tooLarge = pageInfo(TestData.RandomXml(3000));
            Assert.False(new OtherPageQrCodes().CheckIsInSize(tooLarge));
            error = Assert.Throws<InvalidOperationException>(() => new OtherPageQrCodes().GetQrCodes(tooLarge).ToList());
            Assert.StartsWith("Данные превышают размер", error.Message);
        }
    }
}
