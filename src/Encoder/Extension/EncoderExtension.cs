using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;

namespace Encoder.Extension
{
	public static class EncoderExtension
	{
		/// <summary>
		/// Является ли строка XML-элементом
		/// </summary>
		public static bool IsXElement(this string data)
		{
			try
			{
				XElement.Parse(data);
				return true;
			}
			catch (XmlException)
			{
				return false;
			}
		}

		/// <summary>
		/// XML элемента без переносов строк и отступов
		/// </summary>
		public static string ToStringWithReplace(this XElement element)
		{
			return element.ToString(SaveOptions.DisableFormatting);
		}

		/// <summary>
		/// Делит строку на части не длиннее maxLength, каждая часть начинается с нового префикса createPrefix()
		/// </summary>
		public static string[] SplitOnParts(this string data, int maxLength, Func<string> createPrefix)
		{
			var parts = new List<string>();
			var index = 0;
			while (index < data.Length)
			{
				var prefix = createPrefix();
				var length = Math.Min(maxLength - prefix.Length, data.Length - index);
				parts.Add(prefix + data.Substring(index, length));
				index += length;
			}
			return parts.ToArray();
		}
	}
}
