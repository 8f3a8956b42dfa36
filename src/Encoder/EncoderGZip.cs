/*
 * Stacks deflate on top of the dictionary coding of EncodeHelper. ZipString first replaces
 * dictionary words and then compresses. UnzipString inflates first and then restores the words.
 */
using System.IO;
using System.IO.Compression;

namespace Encoder
{
	/// <summary>
	/// Кодирование по словарю <see cref="EncodeHelper"/> и затем сжатие deflate (ZipType.EncodeGZip)
	/// </summary>
	public class EncoderGZip : EncodeHelper
	{
		public override string ArcName
		{
			get { return "EncodeGZip"; }
		}

		public override string ZipString(string data)
		{
			var bytes = GetEncoding().GetBytes(base.ZipString(data));
			using (var ms = new MemoryStream())
			{
				using (var deflate = new DeflateStream(ms, CompressionMode.Compress))
				{
					deflate.Write(bytes, 0, bytes.Length);
				}
				// The compressed bytes are read only after the deflate stream is disposed, because
				// disposing it flushes the last block.
				return GetEncoding().GetString(ms.ToArray());
			}
		}

		public override string UnzipString(string data)
		{
			using (var deflate = new DeflateStream(new MemoryStream(GetEncoding().GetBytes(data)), CompressionMode.Decompress))
			using (var reader = new StreamReader(deflate, GetEncoding()))
			{
				// The dictionary step runs last because the markers exist only in the inflated
				// text.
				return base.UnzipString(reader.ReadToEnd());
			}
		}
	}
}
