/*
 * Holds the page and owner metadata of one QR code and packs it to and from a fixed-position
 * string. ToString writes the layout that Parse2_51 reads, while Parse reads an older layout in
 * which each page field is one char instead of two. Both parsers build through the private
 * constructor and then assign properties, so the PassportNumber and OtherDocumentNumber setters
 * validate parsed input as well. Data is not part of the packed string and is set separately by
 * callers.
 */
using Encoder;
using System;
using System.Text;

namespace QRLib.Data
{
	public class QrCodeInfo
	{
		public DateTime TimeMark { get; set; }

		public static DateTime CurrentTimeMark { get; set; }

		static QrCodeInfo()
		{
			__parseLocker = new Object();
			CurrentTimeMark = DateTime.MinValue;
		}

		/// <summary>
		/// Used by Clone and the parsers; gives TimeMark a fixed default before the real fields are
		/// assigned.
		/// </summary>
		private QrCodeInfo()
		{
			TimeMark = new DateTime(1900, 1, 1);
		}

		/// <summary>
		/// Assignments go through the validating setters, so an empty or non-10-char passport
		/// number or an other-document number over 20 chars throws InvalidOperationException here.
		/// </summary>
		public QrCodeInfo(string data,
			byte sectionNumber, ushort pageNumberInSection,
			ushort pageCountInSection, ushort pageCountInDocument,
			string passportNumber, string otherDocumentNumber,
			bool isSpecific, DateTime timeMark)
		{
			Data = data;
			SectionNumber = sectionNumber;
			PageNumberInSection = pageNumberInSection;
			PageCountInSection = pageCountInSection;
			PageCountInDocument = pageCountInDocument;
			PassportNumber = passportNumber;
			OtherDocumentNumber = otherDocumentNumber;
			IsSpecific = isSpecific;
			TimeMark = timeMark;
		}

		/// <summary>
		/// Field-by-field copy, so the copy's fields can be reassigned without affecting this
		/// instance.
		/// </summary>
		public QrCodeInfo Clone()
		{
			return new QrCodeInfo()
			{
				Data = this.Data,
				PageCountInDocument = this.PageCountInDocument,
				PageCountInSection = this.PageCountInSection,
				PageNumberInSection = this.PageNumberInSection,
				SectionNumber = this.SectionNumber,
				TimeMark = this.TimeMark,
				PassportNumber = this.PassportNumber,
				OtherDocumentNumber = this.OtherDocumentNumber,
				IsSpecific = this.IsSpecific
			};
		}

		private string _passportNumber;

		public string PassportNumber
		{
			get
			{
				return _passportNumber;
			}
			set
			{
				// Null and empty are rejected before the length check, so Length is never read on
				// null.
				if (string.IsNullOrEmpty(value))
				{
					throw new InvalidOperationException("Номер паспорта должен быть значимым");
				}

				// Exactly 10 chars, which both parsers rely on when they take a fixed 10-char
				// slice for the passport.
				if (value.Length != 10)
				{
					throw new InvalidOperationException("Номер паспорта должен быть 10 символов");
				}

				_passportNumber = value;
			}
		}

		private string _otherDocumentNumber;
		public string OtherDocumentNumber
		{
			get
			{
				return _otherDocumentNumber;
			}
			set
			{
				// Null is allowed and means no other document; only lengths above 20 are rejected,
				// so an empty string passes too.
				if (value != null && value.Length > 20)
				{
					throw new InvalidOperationException("Номер документа (серия вместе с номером) не может быть более чем 20 символов. Сократите текст или запишите необходимые данные в поле \"выдан\"");
				}

				_otherDocumentNumber = value;
			}
		}

		public bool IsSpecific { get; set; }

		public string Data { get; set; }

		public byte SectionNumber { get; set; }

		public UInt16 PageNumberInSection { get; set; }

		public UInt16 PageCountInSection { get; set; }

		public UInt16 PageCountInDocument { get; set; }

		public override string ToString()
		{
			// ToBinary keeps the DateTimeKind together with the ticks in one 64-bit value, which
			// FromBinary in the parsers turns back into the same DateTime; it is packed into 8
			// chars.
			var timeMark = TimeMark.ToBinary();
			var timeMarkArr = EncodeHelper.GetCharArrayFromULongValue((UInt64)timeMark, 8);
			var timeMarkStr = new StringBuilder();

			foreach (var item in timeMarkArr)
			{
				timeMarkStr.Append(item);
			}

			var specific = IsSpecific ? "1" : "0";

			// Char positions: 0 section, 1 to 2 page number, 3 to 4 page count in section, 5 to 6
			// page count in document, 7 to 14 time mark, 15 '1' or '0' for IsSpecific, 16 to 25
			// passport, then the other document number if any; with OtherDocumentNumber "AB123"
			// the result is 26 + 5 = 31 chars.
			var res = new StringBuilder();
			res.Append(EncodeHelper.GetChar(SectionNumber));
			res.Append(EncodeHelper.GetCharArrayFromUintValue(PageNumberInSection, 2));
			res.Append(EncodeHelper.GetCharArrayFromUintValue(PageCountInSection, 2));
			res.Append(EncodeHelper.GetCharArrayFromUintValue(PageCountInDocument, 2));
			res.Append(timeMarkStr.ToString());
			res.Append(specific);
			res.Append(PassportNumber);

			// Nothing is appended when empty, so a 26-char string means no other document and the
			// parsers then leave OtherDocumentNumber null.
			if (!string.IsNullOrEmpty(OtherDocumentNumber))
			{
				res.Append(OtherDocumentNumber);
			}

			return res.ToString();
		}

		/// <summary>
		/// Shared by Parse and Parse2_51, so concurrent calls of either parser run one at a time.
		/// </summary>
		private static object __parseLocker;

		public static QrCodeInfo Parse(string data)
		{
			lock (__parseLocker)
			{
				QrCodeInfo res = new QrCodeInfo();

				// Older layout: chars 0 to 3 each hold one page field, the time mark is at 4 to
				// 11, the flag at 12 and the passport at 13 to 22; a string shorter than 23 chars
				// throws from Substring.
				res.SectionNumber = EncodeHelper.GetByte(data[0]);
				res.PageNumberInSection = EncodeHelper.GetByte(data[1]);
				res.PageCountInSection = EncodeHelper.GetByte(data[2]);
				res.PageCountInDocument = EncodeHelper.GetByte(data[3]);

				var timeMark = data.Substring(4, 8);
				res.TimeMark = System.DateTime.FromBinary((long)EncodeHelper.GetULongValueFromCharArray(timeMark.ToCharArray()));

				var isSpecific = data.Substring(12, 1);
				res.IsSpecific = isSpecific == "1";

				res.PassportNumber = data.Substring(13, 10);

				// Anything past the passport is the other document number, trimmed of surrounding
				// whitespace.
				if (data.Length > 23)
				{
					res.OtherDocumentNumber = data.Substring(23, data.Length - 23).Trim();
				}

				return res;
			}
		}

		public static QrCodeInfo Parse2_51(string data)
		{
			lock (__parseLocker)
			{
				QrCodeInfo res = new QrCodeInfo();

				res.SectionNumber = EncodeHelper.GetByte(data[0]);
				// Page fields here take two chars each, matching what ToString writes, which
				// shifts every later field by three compared with Parse.
				res.PageNumberInSection = (UInt16)EncodeHelper.GetUintValueFromCharArray(data.Substring(1, 2).ToCharArray());
				res.PageCountInSection = (UInt16)EncodeHelper.GetUintValueFromCharArray(data.Substring(3, 2).ToCharArray());
				res.PageCountInDocument = (UInt16)EncodeHelper.GetUintValueFromCharArray(data.Substring(5, 2).ToCharArray());

				var timeMark = data.Substring(7, 8);
				res.TimeMark = System.DateTime.FromBinary((long)EncodeHelper.GetULongValueFromCharArray(timeMark.ToCharArray()));

				var isSpecific = data.Substring(15, 1);
				res.IsSpecific = isSpecific == "1";

				res.PassportNumber = data.Substring(16, 10);

				// Beyond char 26 lies the optional other document number; a 31-char string, for
				// instance, yields a 5-char number.
				if (data.Length > 26)
				{
					res.OtherDocumentNumber = data.Substring(26, data.Length - 26).Trim();
				}

				return res;
			}
		}

		/// <summary>
		/// Compares every stored field including Data, so two instances that pack to the same
		/// string still differ if their Data differs.
		/// </summary>
		public override bool Equals(object obj)
		{
			var o = obj as QrCodeInfo;
			return o != null && o.IsSpecific == this.IsSpecific
				&& o.Data == this.Data
				&& o.OtherDocumentNumber == this.OtherDocumentNumber
				&& o.PageCountInDocument == this.PageCountInDocument
				&& o.PageCountInSection == this.PageCountInSection
				&& o.PageNumberInSection == this.PageNumberInSection
				&& o.PassportNumber == this.PassportNumber
				&& o.SectionNumber == this.SectionNumber
				&& o.TimeMark == this.TimeMark;
		}
	}
}
