/*
 * Compresses text with gzip. The string becomes bytes in the given encoding, and the compressed
 * bytes go back into a string either as Base64 or through that same encoding. UnzipString runs
 * these steps in reverse. The compress and decompress hooks let a subclass change only the
 * container format and keep the string handling.
 */
using Contracts;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace GZip
{
	/// <summary>
	/// Сжатие gzip (ZipType.GZip): сжатые байты передаются строкой в заданной кодировке или в Base64
	/// </summary>
	public class GZipArc : iZipApi
	{
		private readonly Encoding _encoding;
		private readonly bool _useBase64;

		/// <summary>
		/// Both sides must use the same encoding and the same Base64 setting, since UnzipString
		/// reads the string in the form ZipString wrote it.
		/// </summary>
		public GZipArc(Encoding encoding, bool useBase64)
		{
			_encoding = encoding;
			_useBase64 = useBase64;
		}

		public virtual string ArcName
		{
			get { return "GZip"; }
		}

		public string ZipString(string data)
		{
			var zipped = compress(_encoding.GetBytes(data));
			return _useBase64 ? Convert.ToBase64String(zipped) : _encoding.GetString(zipped);
		}

		public string UnzipString(string data)
		{
			var zipped = _useBase64 ? Convert.FromBase64String(data) : _encoding.GetBytes(data);
			using (var reader = new StreamReader(decompress(new MemoryStream(zipped)), _encoding))
			{
				return reader.ReadToEnd();
			}
		}

		public string UnzipStream(Stream stream)
		{
			stream.Position = 0;
			// Position is reset so that the whole stream is read. The int cast caps the length at
			// int.MaxValue.
			return UnzipString(_encoding.GetString(new BinaryReader(stream).ReadBytes((int)stream.Length)));
		}

		public bool IsContainsWrongSymbols(string data)
		{
			// This algorithm has no control characters and no dictionary, so nothing is reported.
			return false;
		}

		public IEnumerable<string> GetNotInDictionaryWords(string data)
		{
			return null;
		}

		protected virtual byte[] compress(byte[] data)
		{
			using (var ms = new MemoryStream())
			{
				using (var gzip = new GZipStream(ms, CompressionMode.Compress))
				{
					gzip.Write(data, 0, data.Length);
				}
				// ToArray runs after the gzip stream is disposed, because disposing it writes the
				// final block and the footer.
				return ms.ToArray();
			}
		}

		protected virtual Stream decompress(Stream zipped)
		{
			return new GZipStream(zipped, CompressionMode.Decompress);
		}
	}
}
