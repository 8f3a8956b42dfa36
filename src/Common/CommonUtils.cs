using System;
using System.IO;

namespace Common
{
	public static class CommonUtils
	{
		/// <summary>
		/// Версия в двух байтах: Build - старший байт, Revision - младший
		/// </summary>
		public static UInt16 ConvertVersionToUShort(Version version)
		{
			return (UInt16)((version.Build << 8) | version.Revision);
		}

		public static Version ConvertUShortToVersion(UInt16 value)
		{
			return new Version(0, 0, value >> 8, value & 0xFF);
		}

		public static void CopyStream(Stream source, Stream destination)
		{
			source.CopyTo(destination);
		}
	}
}
