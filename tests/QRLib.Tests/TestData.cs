using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Encoder;
using QRLib.Data;
using Xunit;

namespace QRLib.Tests
{
    internal static class TestData
    {
        /// <summary>
        /// XML со случайным текстом заданной длины: сжимается плохо
        /// </summary>
        public static string RandomXml(int length)
        {
            // Seeding with the length makes the same length always give the same text.
            var random = new Random(length);
            var text = new StringBuilder();
            for (var i = 0; i < length; i++)
            {
                // 32 letters from 'а', that is Cyrillic а to я.
                text.Append((char)('а' + random.Next(32)));
            }
            return "<Страница><Текст>" + text + "</Текст></Страница>";
        }

        /// <summary>
        /// Текст заданной длины из всех печатных символов windows-1251, кроме разметки XML: не сжимается,
        /// короче всего его оставляет кодирование по словарю
        /// </summary>
        public static string Noise(int length)
        {
            // Covers 0x21..0xFF (223 values). Markup characters are removed so the text stays one
            // XML text node, DEL is removed, and so is 0x98, which has no character in
            // windows-1251.
            var bytes = Enumerable.Range(0x21, 0xDF).Where(b => b != '<' && b != '>' && b != '&' && b != 0x7F && b != 0x98);
            var symbols = EncodeHelper.GetEncoding().GetChars(bytes.Select(b => (byte)b).ToArray());
            var random = new Random(length);
            return new string(Enumerable.Range(0, length).Select(i => symbols[random.Next(symbols.Length)]).ToArray());
        }

        /// <summary>
        /// Пакеты сжатых данных, как их отдает сканер: строки windows-1251 в байтах
        /// </summary>
        public static byte[][] ScanPackets(IEnumerable<byte[]> images)
        {
            // Turned back into bytes in the same encoding, so byte offsets in the packets match
            // what was generated.
            return QrScanner.ScanAll(images).Select(s => EncodeHelper.GetEncoding().GetBytes(s)).ToArray();
        }

        public static ReserveData Reserve()
        {
            return new ReserveData
            {
                SpecificType = DocSpecificEnumType.Main,
                Fio = "Иванов Иван Иванович",
                Birthday = new DateTime(1980, 1, 15),
                PassportData = "4510 123456 выдан ОВД Тверского района г. Москвы",
                PassportIssueDate = new DateTime(2005, 3, 1),
                Address = "г. Москва, ул. Тверская, д. 1, кв. 2",
                Snils = "123-456-789 01"
            };
        }

        /// <summary>
        /// Свойства читают то, что записал <see cref="Reserve"/>
        /// </summary>
        public static void AssertReserve(ReserveData actual)
        {
            Assert.Equal(DocSpecificEnumType.Main, actual.SpecificType);
            Assert.Equal("Иванов Иван Иванович", actual.Fio);
            Assert.Equal(new DateTime(1980, 1, 15), actual.Birthday);
            Assert.Equal("4510 123456 выдан ОВД Тверского района г. Москвы", actual.PassportData);
            Assert.Equal(new DateTime(2005, 3, 1), actual.PassportIssueDate);
            Assert.Equal("г. Москва, ул. Тверская, д. 1, кв. 2", actual.Address);
            Assert.Equal("123-456-789 01", actual.Snils);
        }
    }
}
