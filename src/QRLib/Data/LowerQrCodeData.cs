/*
 * Holds the bytes of one QR code together with its byte size.
 */
namespace QRLib.Data
{
	public class LowerQrCodeData
	{
		public byte[] QrCode { get; set; }
		public byte Size { get; set; }
	}
}
