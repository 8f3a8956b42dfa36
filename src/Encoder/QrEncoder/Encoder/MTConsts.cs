namespace Encoder.QrEncoder.Encoder
{
	/// <summary>
	/// OtherPageQrCodes compares a code's Revision with LAST_BUILD_USING_VERS37 and its Build with
	/// VERSION_FIRST_DOT to pick the parsing scheme.
	/// </summary>
	public static class MTConsts
	{
		/// <summary>
		/// Наибольшие размеры матриц qr-кодов прочих страниц
		/// </summary>
		public const int OTHER_PAGE_QR_SIZE_1 = 85;
		public const int OTHER_PAGE_QR_SIZE_2 = 85;

		/// <summary>
		/// Revision версии 0.0.0.37, коды которой разбираются по-новому
		/// </summary>
		public const int LAST_BUILD_USING_VERS37 = 37;

		/// <summary>
		/// Build, начиная с которого коды разбираются по-новому
		/// </summary>
		public const int VERSION_FIRST_DOT = 1;
	}
}
