using System;
using System.Linq;
using QRLib.Data;
using Xunit;

namespace QRLib.Tests
{
    public class FirstPageQrCodesTests
    {
        private const string TITLE_XML = "<Справка><ФИО>Иванов Иван Иванович</ФИО><ДатаРождения>1980-01-01</ДатаРождения><Должность>инженер</Должность></Справка>";

        [Fact]
        public void TitlePageRoundTrip()
        {
            var info = new QrCodeInfo(TITLE_XML, 0, 1, 1, 3, "4510123456", "ABC-123", false, new DateTime(2026, 12, 1, 10, 0, 0));

            var images = new FirstPageQrCodes().GetQrCodes(info).ToList();
            var parsed = new FirstPageQrCodes().Parse(QrScanner.ScanAll(images));

            // This title data yields exactly three images.
            Assert.Equal(3, images.Count);
            Assert.Equal(TITLE_XML, parsed.QrCodeInfo.Data);
            Assert.Equal("4510123456", parsed.QrCodeInfo.PassportNumber);
            Assert.Equal("ABC-123", parsed.QrCodeInfo.OtherDocumentNumber);
            Assert.Equal(1, parsed.QrCodeInfo.PageNumberInSection);
            Assert.Equal(3, parsed.QrCodeInfo.PageCountInDocument);
        }

        [Fact]
        public void TitlePageWithReserveRoundTrip()
        {
            var info = new QrCodeInfo(TITLE_XML, 0, 1, 1, 3, "4510123456", null, false, new DateTime(2026, 12, 1, 10, 0, 0));

            var scanned = QrScanner.ScanAll(new FirstPageQrCodes(TestData.Reserve()).GetQrCodes(info));
            var reservePrefix = QrCodePrefix.Parse(scanned[0]);
            // A parser built without reserve data still returns the reserve data from the scanned
            // codes.
            var parsed = new FirstPageQrCodes().Parse(scanned);

            // Adding reserve data still gives three codes in total.
            Assert.Equal(3, scanned.Length);
            // The first code scanned is the reserve code, numbered 0 of 1.
            Assert.Equal(0, reservePrefix.Number);
            Assert.Equal(1, reservePrefix.Count);
            Assert.Equal(TITLE_XML, parsed.QrCodeInfo.Data);
            TestData.AssertReserve(parsed.ReserveData);
        }

        [Fact]
        public void ReserveCodeNamesTheArchiverOfItsData()
        {
            var reserve = TestData.Reserve();
            // 250 noise characters make the reserve data large, and only the unpacked data's
            // leading "<r>" is checked.
            reserve.Fio = TestData.Noise(250);
            var info = new QrCodeInfo(TITLE_XML, 0, 1, 1, 3, "4510123456", null, false, new DateTime(2026, 12, 1, 10, 0, 0));

            var reserveCode = QrCodePrefix.Parse(QrScanner.Scan(new FirstPageQrCodes(reserve).GetQrCodes(info).First()));

            Assert.StartsWith("<r>", reserveCode.UnzipNoPrefixData().Data);
        }

        [Fact]
        public void GetQrCodesRejectsWhatCannotBePacked()
        {
            var page = new FirstPageQrCodes();

            // \u0001 - маркер словарного слова в EncodeHelper, в данных его быть не должно
            var withMarker = new QrCodeInfo("<Справка>\u0001</Справка>", 0, 1, 1, 1, "4510123456", null, false, DateTime.Now);
            // ToList forces any deferred enumeration, so the exception is thrown inside the
            // lambda.
            var error = Assert.Throws<InvalidOperationException>(() => page.GetQrCodes(withMarker).ToList());
            Assert.StartsWith("Строка содержит символы", error.Message);

            var tooLarge = new QrCodeInfo(TestData.RandomXml(6000), 0, 1, 1, 1, "4510123456", null, false, DateTime.Now);
            // For data that is too large, CheckIsInSize returns false and GetQrCodes throws.
            Assert.False(page.CheckIsInSize(tooLarge));
            Assert.Throws<InvalidOperationException>(() => page.GetQrCodes(tooLarge).ToList());
        }
    }
}
