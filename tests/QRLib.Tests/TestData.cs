using System;
using System.Text;

namespace QRLib.Tests
{
    internal static class TestData
    {
        /// <summary>
        /// XML со случайным текстом заданной длины: сжимается плохо
        /// </summary>
        public static string RandomXml(int length)
        {
            var random = new Random(length);
            var text = new StringBuilder();
            for (var i = 0; i < length; i++)
            {
                text.Append((char)('а' + random.Next(32)));
            }
            return "<Страница><Текст>" + text + "</Текст></Страница>";
        }
    }
}
