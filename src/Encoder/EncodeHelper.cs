using Contracts;
using QRLib.Builder;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Encoder
{
	/// <summary>
	/// Кодирование строки по словарю (ZipType.Encode): слово из словаря заменяется маркером и номером слова.
	/// Символы qr-кода - кодировка windows-1251, один символ на байт
	/// </summary>
	public class EncodeHelper : iZipApi
	{
		/// <summary>
		/// Маркер слова из словаря - символ, которого не бывает в тексте XML
		/// </summary>
		private const char WORD_MARKER = '\u0001';

		private static readonly Regex __wordRegex = new Regex(@"\w+");

		/// <summary>
		/// Словарь: имена XML, которые пишет и читает библиотека
		/// </summary>
		private static readonly string[] __dictionary = new[]
			{
				"Пакет", "Атрибут", "Имя", "Справки", "Справка", "Страница", "Доходы", "Доход", "СлужебнаяИнформация", "НазваниеПринтера"
			}
			.Concat(SpravkaStructure.Sections.Select(s => s.XmlName).Where(n => !string.IsNullOrEmpty(n)))
			.Distinct()
			.ToArray();

		/// <summary>
		/// Кодировка qr-кодов (ECI 22)
		/// </summary>
		public static Encoding GetEncoding()
		{
			return Encoding.GetEncoding(1251);
		}

		public static char GetChar(byte value)
		{
			return GetEncoding().GetChars(new[] { value })[0];
		}

		public static byte GetByte(char value)
		{
			return GetEncoding().GetBytes(new[] { value })[0];
		}

		/// <summary>
		/// Число в виде count символов-байт, начиная со старшего
		/// </summary>
		public static char[] GetCharArrayFromULongValue(UInt64 value, int count)
		{
			var res = new char[count];
			for (var i = count - 1; i >= 0; i--)
			{
				res[i] = GetChar((byte)(value & 0xFF));
				value >>= 8;
			}
			return res;
		}

		public static UInt64 GetULongValueFromCharArray(params char[] chars)
		{
			UInt64 res = 0;
			foreach (var c in chars)
			{
				res = (res << 8) | GetByte(c);
			}
			return res;
		}

		public static char[] GetCharArrayFromUintValue(UInt32 value, int count)
		{
			return GetCharArrayFromULongValue(value, count);
		}

		public static UInt32 GetUintValueFromCharArray(char[] chars)
		{
			return (UInt32)GetULongValueFromCharArray(chars);
		}

		public virtual string ArcName
		{
			get { return "Encode"; }
		}

		public virtual string ZipString(string data)
		{
			return __wordRegex.Replace(data, m =>
			{
				var index = Array.IndexOf(__dictionary, m.Value);
				return index < 0 ? m.Value : new string(new[] { WORD_MARKER, GetChar((byte)index) });
			});
		}

		public virtual string UnzipString(string data)
		{
			var res = new StringBuilder();
			for (var i = 0; i < data.Length; i++)
			{
				if (data[i] == WORD_MARKER)
				{
					res.Append(__dictionary[GetByte(data[++i])]);
				}
				else
				{
					res.Append(data[i]);
				}
			}
			return res.ToString();
		}

		public string UnzipStream(Stream stream)
		{
			stream.Position = 0;
			return UnzipString(GetEncoding().GetString(new BinaryReader(stream).ReadBytes((int)stream.Length)));
		}

		public bool IsContainsWrongSymbols(string data)
		{
			return data.IndexOf(WORD_MARKER) >= 0;
		}

		public IEnumerable<string> GetNotInDictionaryWords(string data)
		{
			return __wordRegex.Matches(data).Cast<Match>().Select(m => m.Value).Except(__dictionary).ToList();
		}
	}
}
