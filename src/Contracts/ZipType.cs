namespace Contracts
{
	/// <summary>
	/// Способ упаковки данных qr-кода
	/// </summary>
	public enum ZipType
	{
		GZip = 0,
		Zip = 1,
		Encode = 2,
		EncodeGZip = 3
	}
}
