/*
 * Groups several LowerQrCodeData items with an int size and an equality flag, without logic.
 */
using System.Collections.Generic;

namespace QRLib.Data
{
	public class LowerQrCodeDatas
	{
		public IEnumerable<LowerQrCodeData> QrCodes { get; set; }
		public int BiggerSize { get; set; }
		public bool IsQrCodeEquals { get; set; }
	}
}
