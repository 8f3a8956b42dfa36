/*
 * Bundles a QrCodeInfo, a list of QrCodePrefix parts and a ReserveData object.
 */
using System.Collections.Generic;

namespace QRLib.Data
{
	public class QrCodeComplexContainer
	{
		public QrCodeInfo QrCodeInfo { get; set; }
		public List<QrCodePrefix> QrCodePrefixList { get; set; }
		public ReserveData ReserveData { get; set; }
	}
}
