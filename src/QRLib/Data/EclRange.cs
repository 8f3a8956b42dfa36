/*
 * Holds one row of an error-correction capacity table: a matrix size and a from/to byte range,
 * parsed from a tab-separated line.
 */
using Encoder;
using System;

namespace QRLib.Data
{
	public class EclRange
	{
		public byte MatrixSize { get; set; }

		public int BytesFrom { get; set; }

		public int BytesTo { get; set; }

		private EclRange()
		{

		}

		public EclRange(string data)
		{
			// Empty fields are dropped, so repeated tabs act as one separator; a line with fewer
			// than three fields throws IndexOutOfRangeException.
			var arr = data.Split(new string[] { "\t" }, StringSplitOptions.RemoveEmptyEntries);
			MatrixSize = byte.Parse(arr[0]);
			BytesFrom = int.Parse(arr[1]);
			BytesTo = int.Parse(arr[2]);
		}

		public EclRange Clone()
		{
			return new EclRange()
			{
				BytesFrom = this.BytesFrom,
				BytesTo = this.BytesTo,
				MatrixSize = this.MatrixSize
			};
		}
	}
}
