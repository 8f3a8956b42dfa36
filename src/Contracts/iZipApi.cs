using System.Collections.Generic;
using System.IO;

namespace Contracts
{
	/// <summary>
	/// Алгоритм упаковки строки для qr-кода
	/// </summary>
	public interface iZipApi
	{
		/// <summary>
		/// Имя алгоритма
		/// </summary>
		string ArcName { get; }

		string ZipString(string data);

		string UnzipString(string data);

		/// <summary>
		/// Распаковывает весь поток, начиная с его начала
		/// </summary>
		string UnzipStream(Stream stream);

		/// <summary>
		/// Содержит ли строка символы, управляющие кодированием
		/// </summary>
		bool IsContainsWrongSymbols(string data);

		/// <summary>
		/// Слова строки, которых нет в словаре алгоритма (null, если словаря нет)
		/// </summary>
		IEnumerable<string> GetNotInDictionaryWords(string data);
	}
}
