using System;
using System.Text;
using Encoder;

namespace QRLib.Data
{
    /// <summary>
    ///     Пакет сжатых данных из qr-кода
    /// </summary>
    public class ZipPacketResponced
    {
        /// <summary>
        ///     Данные
        /// </summary>
        public byte[] Data { get; private set; }

        /// <summary>
        ///     Номер пакета пакета
        /// </summary>
        public byte PacketNum { get; private set; }

        /// <summary>
        ///     Общее кол-во пакетов
        /// </summary>
        public byte TotalPacket { get; private set; }

        /// <summary>
        ///     Идентификатор документа, к которому относится пакет
        /// </summary>
        public Guid DocId { get; private set; }

        /// <summary>
        ///     Уникальный идентификатор пакета
        /// </summary>
        public string Key
        {
            // The parts are joined without separators, so packet 3 of 12 gives the GUID text
            // followed by 312.
            get { return string.Format("{0}{1}{2}", DocId, PacketNum, TotalPacket); }
        }

        /// <summary>
        /// Layout is 36 bytes of GUID text, two decimal digits for the packet number, two for the
        /// total, then the payload. For example, 0312 after the GUID means packet 3 of 12. Input
        /// shorter than 40 bytes throws.
        /// </summary>
        public ZipPacketResponced(byte[] data)
        {
            var bytes = new byte[36];
            Array.Copy(data, bytes, 36);
            var enc = EncodeHelper.GetEncoding();
            var pstr = enc.GetString(bytes);
            DocId = new Guid(pstr);
            var str = enc.GetString(data);
            PacketNum = byte.Parse(string.Format("{0}{1}", str[36], str[37]));
            TotalPacket = byte.Parse(string.Format("{0}{1}", str[38], str[39]));
            Data = new byte[data.Length - 40];
            Array.Copy(data, 40, Data, 0, Data.Length);
        }
    }
}
