/*
 * Builds and reads the header that precedes each chunk of compressed data in a QR code, and
 * reassembles payloads split over several parts. ToString emits a length char, then version,
 * archiver index, part number and part count, then the packed QrCodeInfo; Parse reverses this,
 * picks the QrCodeInfo layout by version, and keeps the remaining text as NoPrefixData together
 * with the matching archiver. UnzipMany joins the NoPrefixData of several parsed parts in number
 * order and decompresses the result into XML, trying other archivers if the first fails. Static
 * locks let only one Parse and one UnzipMany call run at a time.
 */
using Common;
using Contracts;
using Encoder;
using Encoder.Extension;
using QRLib.Extension;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace QRLib.Data
{
	public class QrCodePrefix
	{
		private static object __parseLocker = new object();
		private static object __unzipManyLocker = new object();

		public Version Version { get; set; }

		public ZipType ZipType { get; set; }

		public string NoPrefixData { get; set; }

		public byte Number { get; set; }

		public byte Count { get; set; }

		public iZipApi ArcItem { get; set; }

		public QrCodeInfo QrCodeData { get; set; }

		/// <summary>
		/// The full text of one code: the prefix from ToString followed directly by the raw Data,
		/// which Parse later splits using the length char.
		/// </summary>
		public string QrCodeString
		{
			get
			{
				return string.Format("{0}{1}", ToString(), QrCodeData.Data);
			}
		}

		public bool IsCompatibleWithCurrVersion
		{
			get
			{
				return true;
			}
		}

		private QrCodePrefix()
		{
		}

		public QrCodePrefix(QrCodeInfo qrCodeData, ZipType zipType, byte number, byte count)
		{
			QrCodeData = qrCodeData;
			ZipType = zipType;
			Number = number;
			Count = count;
			// Defaults to the running assembly's version; the five-argument overload replaces it
			// after this constructor has run.
			Version = Assembly.GetExecutingAssembly().GetName().Version;
		}

		public QrCodePrefix(QrCodeInfo qrCodeData, ZipType zipType, byte number, byte count, Version version)
			: this(qrCodeData, zipType, number, count)
		{
			Version = version;
		}

		/// <summary>
		/// Needs ArcItem and NoPrefixData, which only Parse sets; writes the decompressed text into
		/// the existing QrCodeData and returns that same instance rather than a copy.
		/// </summary>
		public QrCodeInfo UnzipNoPrefixData()
		{
			QrCodeData.Data = ArcItem.UnzipString(NoPrefixData);
			return QrCodeData;
		}

		public override string ToString()
		{
			var prefix = new StringBuilder();
			// The version is reduced to a UInt16 and written as two chars, which Parse reads back
			// from prefix[0] and prefix[1].
			var versionData = EncodeHelper.GetCharArrayFromULongValue(Version.ToUShort(), 2);
			prefix.Append(versionData[0]);
			prefix.Append(versionData[1]);
			prefix.Append(EncodeHelper.GetChar(QrUtils.ArcEnum[ZipType]));
			prefix.Append(EncodeHelper.GetChar(Number));
			prefix.Append(EncodeHelper.GetChar(Count));
			prefix.Append(QrCodeData.ToString());

			// The length counts the body only, not the length char itself: a 31-char QrCodeInfo
			// gives a 36-char body and a 37-char prefix, and Parse then reads 36 chars after char
			// 0.
			var size = (byte)prefix.ToString().Length;
			prefix.Insert(0, EncodeHelper.GetChar(size));

			return prefix.ToString();
		}

		public static QrCodePrefix Parse(string data)
		{
			lock (__parseLocker)
			{
				QrCodePrefix res = new QrCodePrefix();

				var index = EncodeHelper.GetByte(data[0]);
				// index is the body length, so the body is chars 1 to index and the payload starts
				// at index + 1.
				var prefix = data.Substring(1, index);

				res.NoPrefixData = data.Substring(index + 1, data.Length - prefix.Length - 1);

				res.Version = CommonUtils.ConvertUShortToVersion((UInt16)EncodeHelper.GetULongValueFromCharArray(prefix[0], prefix[1]));
				var arcIndex = EncodeHelper.GetByte(prefix[2]);
				// Single throws if the archiver index matches no entry or several, so an unknown
				// index ends parsing here.
				res.ZipType = QrUtils.ArcEnum.Where(item => item.Value == arcIndex).Single().Key;
				res.ArcItem = QrUtils.ArcDict.Where(a => a.Key == res.ZipType).Single().Value;
				res.Number = EncodeHelper.GetByte(prefix[3]);
				res.Count = EncodeHelper.GetByte(prefix[4]);

				if (res.Version < new System.Version(0, 0, 2, 51))
				{
					res.QrCodeData = QrCodeInfo.Parse(prefix.Substring(5, prefix.Length - 5));
				}
				else
				{
					res.QrCodeData = QrCodeInfo.Parse2_51(prefix.Substring(5, prefix.Length - 5));
				}

				return res;
			}
		}

		/// <summary>
		/// Метод склеивания данных заархивированной XML-строки по элементам префикса
		/// </summary>
		/// <param name="data">Префиксы-данные <see>QrCodePrefix</see></param>
		public static QrCodeInfo UnzipMany(params QrCodePrefix[] data)
		{
			lock (__unzipManyLocker)
			{
				// All parts must share one ZipType; an empty array gets past this check but fails
				// at data[0] below.
				if (data.Select(q => q.ZipType).Distinct().ToList().Count > 1)
				{
					throw new InvalidOperationException("Все части данных должны быть упакованы одинаковым методом");
				}

				var resList = new List<QrCodePrefix>();
				var uniqNumbers = data.Select(q => q.Number).Distinct().ToArray();

				// Duplicates are tolerated: parts numbered 2, 1, 2 with Count 2 give unique
				// numbers {2, 1}, which matches, and the first part of each number is kept.
				if (uniqNumbers.Length != data[0].Count)
				{
					throw new InvalidOperationException("Количество уникальных номеров страниц префиксов не совпадает с заявленым количеством страниц, указанном в префиксе");
				}

				//Упорядочиваем последовательность префиксов по номеру и выбираем первый префикс
				//Первый префикс будем считать основным

				foreach (var uniqNumber in uniqNumbers)
				{
					resList.Add(data.First(a => a.Number == uniqNumber));
				}

				// Payloads are joined in ascending Number order, whatever order the parts arrived
				// in.
				var orderByList = resList.OrderBy(p => p.Number).ToArray();

				//Выполняем распаковку данных

				var sb = new StringBuilder();

				foreach (var q in orderByList)
				{
					sb.Append(q.NoPrefixData);
				}

				iZipApi arc = null;
				string resStr = null;

				try
				{
					//Пробуем распаковать архив выбранным методом распаковки
					arc = orderByList.First().ArcItem;
					// Decompresses with the first part's archiver; a non-XML result is turned into
					// an exception so it reaches the same fallback as a decoder failure.
					resStr = arc.UnzipString(sb.ToString());

					if (!resStr.IsXElement())
					{
						throw new InvalidOperationException("В результате распаковки получили не XML-строку");
					}
				}
				catch (Exception ex1)
				{
					resStr = null;

					//В случае возникновения ошибки пробуем распаковать с помощью другого декодера
					foreach (var item in BaseQrPage.ArcDict.Where(a => a.Value.ArcName != arc.ArcName).ToArray())
					{
						try
						{
							resStr = item.Value.UnzipString(sb.ToString());

							if (!string.IsNullOrEmpty(resStr) && resStr.IsXElement())
							{
								break;
							}
						}
						catch
						{

						}
					}

					//Если и новый метод распаковки не помог, то выбрасываем исключение
					if (string.IsNullOrEmpty(resStr) || ((!string.IsNullOrEmpty(resStr) && !resStr.IsXElement())))
					{
						// If no fallback produced XML, the first archiver's failure is rethrown
						// rather than a fallback's error.
						throw ex1;
					}
				}

				//Проверяем результат распаковки
				if (string.IsNullOrEmpty(resStr))
				{
					throw new InvalidOperationException(string.Format("Ошибка распаковки данных: строка данных пустая"));
				}

				if (!resStr.IsXElement())
				{
					throw new InvalidOperationException(string.Format("Ошибка распаковки данных: строка не XML \"{0}\"", resStr));
				}

				// The first part's QrCodeInfo receives the joined text and is returned itself, so
				// that parsed part is changed as well.
				var qrCodeInfo = orderByList.First().QrCodeData;
				qrCodeInfo.Data = resStr;
				return qrCodeInfo;
			}
		}
	}
}
