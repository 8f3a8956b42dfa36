/*
 * Loads the table for one error-correction level by turning each line of a text block into an
 * EclRange, kept in RangeList in line order.
 */
using QRLib.Properties;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace QRLib.Data
{
	public class EclRanges
	{
		public ErrorCorrectionLevelExternal ErrCorrLevel { get; set; }

		public List<EclRange> RangeList { get; set; }

		public EclRanges(ErrorCorrectionLevelExternal errCorrLevel, string data)

		{
			ErrCorrLevel = errCorrLevel;
			RangeList = new List<EclRange>();
			loadRange(RangeList, data);
		}

		private void loadRange(List<EclRange> lst, string data)
		{
			// The text is encoded with EncodeHelper's encoding and read back line by line; a blank
			// line inside the text yields no fields and makes the EclRange constructor throw.
			using (var stream = new MemoryStream(Encoder.EncodeHelper.GetEncoding().GetBytes(data)))
			{
				using (var reader = new StreamReader(stream))
				{
					while (!reader.EndOfStream)
					{
						var s = reader.ReadLine();
						lst.Add(new EclRange(s));
					}
				}
			}
		}
	}
}
