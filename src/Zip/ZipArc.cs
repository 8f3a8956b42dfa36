using GZip;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Zip
{
	/// <summary>
	/// Сжатие zip (ZipType.Zip): то же, что <see cref="GZipArc"/>, но архив zip с одним файлом
	/// </summary>
	public class ZipArc : GZipArc
	{
		private const string ENTRY_NAME = "data";

		public ZipArc(Encoding encoding, bool useBase64) : base(encoding, useBase64)
		{
		}

		public override string ArcName
		{
			get { return "Zip"; }
		}

		protected override byte[] compress(byte[] data)
		{
			using (var ms = new MemoryStream())
			{
				using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
				using (var entry = zip.CreateEntry(ENTRY_NAME).Open())
				{
					entry.Write(data, 0, data.Length);
				}
				return ms.ToArray();
			}
		}

		protected override Stream decompress(Stream zipped)
		{
			return new ZipArchive(zipped).Entries[0].Open();
		}
	}
}
