/*
 * Runs a round trip with the first-page qr codes: it reads the page XML from the first argument,
 * turns it into qr images and saves them as BMP files in the second folder, then reads the files
 * back the way a scanner would and prints what was parsed. The optional third argument sets the
 * passport number. The exit code is 2 for too few arguments, 1 for an InvalidOperationException or
 * IOException, and 0 on success. Any other exception is not caught.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using QRLib;
using QRLib.Data;
using ZXing;

namespace QrDemo
{
    /// <summary>
    /// Пример: qr-коды титульного листа из XML страницы в BMP-файлы и обратно.
    /// Сканер заменяет BarcodeReader из ZXing
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Номер паспорта для примера, если он не задан
        /// </summary>
        private const string SAMPLE_PASSPORT_NUMBER = "4510123456";

        private static int Main(string[] args)
        {
            // Passing false to UTF8Encoding means no byte order mark is written to the console.
            Console.OutputEncoding = new UTF8Encoding(false);
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Использование: QrDemo.exe <XML страницы> <папка для qr-кодов> [номер паспорта]");
                return 2;
            }
            try
            {
                var passportNumber = args.Length > 2 ? args[2] : SAMPLE_PASSPORT_NUMBER;
                // Trim drops leading and trailing whitespace, such as a final line break, before
                // the XML becomes the qr data.
                var info = new QrCodeInfo(File.ReadAllText(args[0]).Trim(), 0, 1, 1, 5, passportNumber, null, false, DateTime.Now);

                Directory.CreateDirectory(args[1]);
                // Select is lazy, so ToList makes every file get written before any scan starts.
                // The index starts at 0, so the files are named qr1.bmp, qr2.bmp and so on, in the
                // order of the images.
                var files = new FirstPageQrCodes().GetQrCodes(info).Select((image, index) =>
                {
                    var file = Path.Combine(args[1], string.Format("qr{0}.bmp", index + 1));
                    File.WriteAllBytes(file, image);
                    Console.WriteLine("Записан {0}", file);
                    return file;
                }).ToList();

                // If ZXing finds no code in a file, scan returns null, and that null is passed to
                // Parse as it is.
                var parsed = new FirstPageQrCodes().Parse(files.Select(scan).ToArray()).QrCodeInfo;
                Console.WriteLine("XML: {0}", parsed.Data);
                Console.WriteLine("Номер паспорта: {0}", parsed.PassportNumber);
                Console.WriteLine("Раздел {0}, страница {1} из {2}, страниц в документе: {3}",
                    parsed.SectionNumber, parsed.PageNumberInSection, parsed.PageCountInSection, parsed.PageCountInDocument);
                return 0;
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is IOException)
            {
                Console.Error.WriteLine("Ошибка: {0}", ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Читает qr-код из файла, как сканер: строка windows-1251; изображение - только код, как его пишет библиотека
        /// </summary>
        private static string scan(string file)
        {
            var reader = new BarcodeReader();
            // windows-1251 is the same one-byte encoding that EncodeHelper uses for qr characters.
            reader.Options.CharacterSet = "windows-1251";
            reader.Options.PureBarcode = true;
            // The using block disposes the bitmap, which releases the file.
            using (var bitmap = new Bitmap(file))
            {
                var result = reader.Decode(bitmap);
                return result == null ? null : result.Text;
            }
        }
    }
}
