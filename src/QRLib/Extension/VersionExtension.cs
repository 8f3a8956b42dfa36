/*
 * Lets a Version be turned into a UInt16 through CommonUtils.ConvertVersionToUShort.
 */
using Common;
using System;

namespace QRLib.Extension
{
	public static class VersionExtension
	{
		public static UInt16 ToUShort(this Version v)
		{
			return CommonUtils.ConvertVersionToUShort(v);
		}
	}
}
