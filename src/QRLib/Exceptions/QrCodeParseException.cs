/*
 * Exception type whose three constructors pass message and inner exception straight to Exception.
 */
using System;

namespace QRLib.Exceptions
{
	public class QrCodeParseException : Exception
	{
		public QrCodeParseException() : base()
		{
		}

		public QrCodeParseException(string text) : base(text)
		{
		}

		public QrCodeParseException(string text, Exception innerException) : base(text, innerException)
		{
		}
	}
}
