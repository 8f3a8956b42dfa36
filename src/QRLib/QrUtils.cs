/*
 * Packs text into QR code images and reads it back, using two layouts. In the page layout,
 * getBestArc picks the archiver in ArcDict that gives the shortest text. addPrefixToQrData then
 * puts a QrCodePrefix carrying the code's number and count in front of it. Capacity searches walk
 * the per-level tables in __eclRanges from H to L, so the strongest correction level that fits
 * wins; the first page combines one code bounded by the 69-module range with lower codes of at
 * most 85 modules. In the packet layout, archived text is cut into parts tagged with a document
 * id, packet number and total, padded to a requested count by repeating images, and reassembled by
 * unzipQrCodes. Every image is rendered by ZXing under one static lock, and the parsing methods
 * rebuild prefixes, reject incompatible versions and unpack through QrCodePrefix.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using QRLib.Data;
using ZXing;
using ZXing.Common;
using QRLib.Extension;
using ZXing.QrCode.Internal;
using System.Drawing;
using System.Drawing.Imaging;
using QRLib.Exceptions;
using Encoder;
using System.Diagnostics;
using Encoder.Extension;
using Contracts;
using GZip;
using Zip;


namespace QRLib
{
    /// <summary>
    /// Instances differ only in _isUseBase64Encoding, which reaches only the archivers built by
    /// GetZIP; the capacity tables, the ArcDict archivers and the render lock are static and shared
    /// by every instance.
    /// </summary>
    public class QrUtils
    {
        public const double PIXEl_IN_SM = 37.7;

        /// <summary>
        /// Largest matrix side, in modules, allowed for a lower-level code; it also selects the
        /// range used to cut parts in the packet layout.
        /// </summary>
        public const byte MATRIX_SIZE_85 = 85;

        /// <summary>
        /// Matrix side limit for the single upper code and for the first code of a first page;
        /// images built for these are scaled to at most 138 pixels.
        /// </summary>
        public const byte MATRIX_SIZE_69 = 69;

        /// <summary>
        /// Message for every InvalidOperationException raised when a parsed QrCodePrefix reports
        /// IsCompatibleWithCurrVersion as false.
        /// </summary>
        public const string NO_COMPATIBLE_VERSION_STRING = "Текущая версия сборки не совместима с версией сборки, которой были упакованы данные";
        /// <summary>
        /// Translates the library's level enum into ZXing's; getCodeByteArray indexes it directly,
        /// so a level without an entry throws KeyNotFoundException before anything is rendered.
        /// </summary>
        private static Dictionary<ErrorCorrectionLevelExternal, ErrorCorrectionLevel> __errQrCodeLevel = new Dictionary<ErrorCorrectionLevelExternal, ErrorCorrectionLevel>()
            {
                {ErrorCorrectionLevelExternal.H, ErrorCorrectionLevel.H},
                {ErrorCorrectionLevelExternal.L, ErrorCorrectionLevel.L},
                {ErrorCorrectionLevelExternal.M, ErrorCorrectionLevel.M},
                {ErrorCorrectionLevelExternal.Q, ErrorCorrectionLevel.Q},
            };

        private static List<ErrorCorrectionLevelExternal> _errorCorrectionLevelExternalList = new List<ErrorCorrectionLevelExternal>()
        {
            ErrorCorrectionLevelExternal.H,
            ErrorCorrectionLevelExternal.Q,
            ErrorCorrectionLevelExternal.M,
            ErrorCorrectionLevelExternal.L
        };

        
        /// <summary>
        /// Passed only to the ZipArc and GZipArc objects built by GetZIP, so it affects packing and
        /// unpacking in the packet layout; the GZipArc held in ArcDict is always built with false.
        /// </summary>
        private bool _isUseBase64Encoding = false;

        /// <summary>
        /// ВЫРУБАЕМ МНОГОПОТОЧНОСТЬ ДЛЯ ГЕНЕРИРОВАНИЯ QR-КОДОВ
        /// </summary>
        private static object __getQRCodeLocker = new object();

        public static List<CompatibleVersion> СompatibleVersionList = new List<CompatibleVersion>()
        {
            new CompatibleVersion(new System.Version(1,0,0,1),new System.Version(1,0,0,0)), 
        };

        /// <summary>
        /// Byte code per archiver type; ZipType.Zip has no entry, so only the three archivers held
        /// in ArcDict can be looked up here.
        /// </summary>
        public static Dictionary<ZipType, byte> ArcEnum = new Dictionary<ZipType, byte>()
        {
            {ZipType.GZip, 0},
            {ZipType.Encode, 2},
            {ZipType.EncodeGZip, 3}
        };

        /// <summary>
        /// Candidate archivers tried in enumeration order by getBestArc and GetNoDictWords. The
        /// instances are static and shared by every QrUtils object and thread. A later archiver
        /// replaces an earlier choice only when its output is strictly shorter.
        /// </summary>
        public static Dictionary<ZipType, iZipApi> ArcDict = new Dictionary<ZipType, iZipApi>()
            {
                {ZipType.GZip, new GZipArc(EncodeHelper.GetEncoding(), false)},
                {ZipType.Encode, new EncodeHelper()},
                {ZipType.EncodeGZip, new EncoderGZip()}
            };

        /// <summary>
        /// Capacity tables, one per error-correction level. Each holds EclRange entries that link a
        /// matrix side (MatrixSize) to the range of text lengths, BytesFrom to BytesTo, that it
        /// accepts. Every capacity search walks this list in insertion order.
        /// </summary>
        private static List<EclRanges> __eclRanges = new List<EclRanges>();

        /// <summary>
        /// Fills __eclRanges once, before any member of the class is used.
        /// </summary>
        static QrUtils()
        {
            lock (__getQRCodeLocker)
            {
                // The insertion order H, Q, M, L sets search priority. Every capacity search
                // returns the first level that fits, so stronger correction is preferred and L is
                // the last resort.
                __eclRanges.Add(new EclRanges(ErrorCorrectionLevelExternal.H, Properties.Resources.QrCodeRanges30));
                __eclRanges.Add(new EclRanges(ErrorCorrectionLevelExternal.Q, Properties.Resources.QrCodeRanges25));
                __eclRanges.Add(new EclRanges(ErrorCorrectionLevelExternal.M, Properties.Resources.QrCodeRanges15));
                __eclRanges.Add(new EclRanges(ErrorCorrectionLevelExternal.L, Properties.Resources.QrCodeRanges7));
            }
        }

        /// <summary>
        /// The flag matters only for archivers built by GetZIP, which are used by the packet
        /// layout.
        /// </summary>
        public QrUtils(bool isUseBase64Encoding)
        {
            _isUseBase64Encoding = isUseBase64Encoding;
        }

        /// <summary>
        /// Leaves base64 encoding off.
        /// </summary>
        public QrUtils(){}

        #region Public methods
        /// <summary>
        /// Проверяет, возможно ли сжать переданные данные в них
        /// </summary>
        /// <param name="data"></param>
        /// <param name="ecl"></param>
        /// <param name="encodedLen"></param>
        /// <param name="zipType"></param>
        /// <returns></returns>
        public bool IsInSizeFirstPageQrCodes(QrCodeInfo qrCodeData, out ErrorCorrectionLevelExternal ecl, out int encodedLen, out ZipType zipType, out int len0, out int len1, out int len2)
        {
            // Works on a clone because Data is replaced by the archived text; the caller's object
            // keeps its original data.
            QrCodeInfo qrCodeDataClone = qrCodeData.Clone();
            ecl = ErrorCorrectionLevelExternal.L;

            EclRange eclRange1, eclRange2, eclRange3;

            string encodedData;
            // Picks the archiver giving the shortest text; throws InvalidOperationException if any
            // archiver in ArcDict flags characters it reserves for control.
            zipType = this.getBestArc(qrCodeDataClone.Data, out encodedData);
            qrCodeDataClone.Data = encodedData;

            // The public out values len0, len1 and len2 receive the private len1, len2 and len3:
            // the number of data characters placed in the first, second and third code. All three
            // stay 0 when no level fits.
            return this.isInSizeFirstPageQrCodes(qrCodeDataClone, out ecl, out encodedLen,  out len0, out len1, out len2, out eclRange1, out eclRange2, out eclRange3);
        }

        /// <summary>
        /// Получеает набор QR-кодов, содержащих сжатые данные 
        /// </summary>
        /// <param name="data"></param>
        /// <param name="encodedLen"></param>
        /// <param name="size1"></param>
        /// <param name="size2"></param>
        /// <param name="size3"></param>
        /// <param name="clOut"></param>
        /// <param name="zipType"></param>
        /// <returns></returns>
        public IEnumerable<byte[]> GetFirstPageQrCodes(QrCodeInfo qrCodeData,  out int encodedLen, out byte size1, out byte size2, out byte size3, out ErrorCorrectionLevelExternal clOut, out ZipType zipType)
        {
            size1 = size2 = size3 = 0;
            clOut = ErrorCorrectionLevelExternal.L;
            zipType = ZipType.EncodeGZip; 

            // Passes a clone because getFirstPageQrCodes overwrites Data with the archived text.
            // Three images come back in every successful case; getFirstPageQrCodes decides which
            // of them are repeats.
            return this.getFirstPageQrCodes(qrCodeData.Clone(), out encodedLen, out size1, out size2, out size3, out clOut, out zipType);
        }


        /// <summary>
        /// [ObsoleteAttribute("ParseFirstPageQrCodesComplex instead", false)]
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        [Obsolete]
        public QrCodeInfo ParseFirstPageQrCodes(params string[] datas)
        {
            return this.parseFirstPageQrCodes(datas);
        }

        public QrCodeComplexContainer ParseFirstPageQrCodesComplex(params string[] datas)
        {
            return this.parseFirstPageQrCodesComplex(datas);
        }

        /// <summary>
        /// Генерация одного qr-кода с метоинформацией (это первая страница для сложных случаев)
        /// </summary>
        /// <param name="qrCodePrefix"></param>
        /// <returns></returns>
        public byte[] GetUpperQrCode(QrCodeInfo qrCodeData)
        {
            // The clone keeps the caller's Data intact, since getUpperQrCode replaces it with the
            // prefixed archived text.
            return this.getUpperQrCode(qrCodeData.Clone());
        }

        /// <summary>
        /// Проверяет, можно ли сжатые данные поместить в один qr-код
        /// </summary>
        /// <returns></returns>
        public bool IsInsizeUpperQrCode(QrCodeInfo qrCodeData, out byte matrixSize, out ErrorCorrectionLevelExternal clOut, out int encodedLen, out ZipType zipType)
        {
            QrCodeInfo qrCodeDataClone = qrCodeData.Clone();
            string encodedData = qrCodeDataClone.Data;
            encodedLen = encodedData.Length;
            clOut = ErrorCorrectionLevelExternal.L;
            zipType = this.getBestArc(qrCodeDataClone.Data, out encodedData);
            qrCodeDataClone.Data = encodedData;
            // Adds the prefix as code 1 of 1 before measuring, exactly as getUpperQrCode does, so
            // the length checked here is the length that will be rendered.
            encodedData = this.addPrefixToQrData(qrCodeDataClone, zipType, encodedData, 1, 1);
            // Unlike IsInsizeLowerQrCodes, the reported length here includes the prefix.
            encodedLen = encodedData.Length;
            qrCodeDataClone.Data = encodedData;
            // matrixSize and clOut come from the first level, H to L, that has a range of at most
            // 69 modules covering the prefixed length.
            return this.isInsizeUpperQrCode(qrCodeDataClone, out matrixSize, out clOut);
        }

        /// <summary>
        /// Парсинг первого qr-кода из сложной структуры
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public QrCodeInfo ParseUpperQrCode(string data)
        {
            return this.parseUpperQrCode(data);
        }

        public IEnumerable<byte[]> GetLowerQrCodes(QrCodeInfo qrCodeData, out byte size1, out byte size2, out ErrorCorrectionLevelExternal clOut, out ZipType zipType)
        {
            return this.getLowerQrCodes(qrCodeData.Clone(), out size1, out size2, out clOut, out zipType);
        }

        public bool IsInsizeLowerQrCodes(QrCodeInfo qrCodeData, out ErrorCorrectionLevelExternal ecl, out int encodedLen, out ZipType zipType)
        {
            QrCodeInfo qrCodeDataClone = qrCodeData.Clone();
            string encodedData = qrCodeDataClone.Data;
            ecl = ErrorCorrectionLevelExternal.L;

            zipType = this.getBestArc(qrCodeDataClone.Data, out encodedData);
            qrCodeDataClone.Data = encodedData;

            // Length of the archived text without any prefix; isInsizeLowerQrCodesWithEclRange
            // adds the prefix length itself for each code.
            encodedLen = encodedData.Length;
            EclRanges eclRanges;
            EclRange eclRange1 = null, eclRange2 = null;
            int dataLen1 = 0, dataLen2 = 0;

            var isInsize = this.isInsizeLowerQrCodes(qrCodeDataClone, out eclRanges, out dataLen1, out dataLen2, out eclRange1, out eclRange2);
            // When no level fits, the search leaves eclRanges at the last level tried, so ecl
            // reports L together with false.
            ecl = eclRanges.ErrCorrLevel;

            return isInsize;
        }

        /// <summary>
        /// [ObsoleteAttribute("ParseLowerQrCodesComplex instead", false)]
        /// </summary>
        /// <param name="data1"></param>
        /// <param name="data2"></param>
        /// <returns></returns>
        [Obsolete]
        public QrCodeInfo ParseLowerQrCodes(string data1, string data2)
        {
            return this.parseLowerQrCodes(data1, data2);
        }

        public QrCodeComplexContainer ParseLowerQrCodesComplex(string data1, string data2)
        {
            return this.parseLowerQrCodesComplex(data1, data2);
        }

        /// <summary>
        /// Packet layout: returns exactly qrCodeCount square images of imgSize pixels, 170 by
        /// default, or throws when even level L needs more parts than that.
        /// </summary>
        public IEnumerable<byte[]> GetZipCompressedQrCodes(string data, Guid docId, int qrCodeCount, out ErrorCorrectionLevelExternal ecl, out int uniqCount, out int compressedSize, int imgSize = 170, ZipType zipType = ZipType.GZip)
        {
            return this.getZipCompressedQrCodes(data, docId, qrCodeCount, out ecl, out uniqCount, out compressedSize, imgSize, zipType);
        }

        /// <summary>
        /// Reverses GetZipCompressedQrCodes. zipType has to name the archiver used for packing, and
        /// the archiver is rebuilt by GetZIP with this instance's base64 flag.
        /// </summary>
        public string UnzipQrCodes(IEnumerable<byte[]> sourceData, ZipType zipType = ZipType.GZip)
        {
            return this.unzipQrCodes(sourceData, zipType);
        }

        /// <summary>
        /// Runs the same level search as GetZipCompressedQrCodes but only counts the distinct
        /// parts, without rendering anything.
        /// </summary>
        public int GetZipCompressedQrCodesUniqCount(string data, Guid docId, int qrCodeCount, out ErrorCorrectionLevelExternal ecl, out int compressedSize, int imgSize = 170, ZipType zipType = ZipType.GZip)
        {
            return this.getZipCompressedQrCodesUniqCount(data, docId, qrCodeCount, out ecl, out compressedSize, imgSize, zipType);
        }

        public IEnumerable<string> GetNoDictWords(string data)
        {
            // Chooses the archiver the same way getBestArc does, starting from Encode, so the
            // dictionary consulted below belongs to the archiver that would pack this text.
            var encodedData = data;
            var size = encodedData.Length;
            ZipType zipType = ZipType.Encode;
            foreach (var arcItem in ArcDict)
            {
                // Throws as soon as any archiver flags a character it reserves for control, even
                // an archiver that would not have been chosen.
                if (arcItem.Value.IsContainsWrongSymbols(data))
                {
                    throw new InvalidOperationException("Строка содержит символы, которые являются управляющими для кодирования строки");
                }
                encodedData = arcItem.Value.ZipString(data);
                if (encodedData.Length < size)
                {
                    size = encodedData.Length;
                    zipType = arcItem.Key;
                }
            }

            var notInDictionaryWords = ArcDict[zipType].GetNotInDictionaryWords(data);
            // Returns the distinct unknown words, or null rather than an empty sequence when every
            // word is in the dictionary.
            if (notInDictionaryWords != null && notInDictionaryWords.Count() > 0)
            {
                return notInDictionaryWords.Distinct();
            }
            return null;
        }

        public byte[] GetQRCodeByteArray(string data, int outImgWidth, int outImgHeight, ImageFormat outImageFormat, ErrorCorrectionLevelExternal errCorrLevel, out byte matrixSize)
        {
            // The inner overload takes the same lock again; Monitor is re-entrant on one thread,
            // so the nested lock does not block.
            lock(__getQRCodeLocker)
            {
                return this.getCodeByteArray(BarcodeFormat.QR_CODE, data, outImgWidth, outImgHeight, outImageFormat, errCorrLevel, out matrixSize);
            }
            
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Builds a fresh archiver on every call. Unlike ArcDict it can create ZipArc, and its
        /// ZipArc and GZipArc follow _isUseBase64Encoding. Any other ZipType value throws.
        /// </summary>
        private iZipApi GetZIP(ZipType zipType)
        {
            switch (zipType)
            {
                case ZipType.Zip: return new ZipArc(EncodeHelper.GetEncoding(), this._isUseBase64Encoding);
                case ZipType.GZip: return new GZipArc(EncodeHelper.GetEncoding(), this._isUseBase64Encoding);
                case ZipType.EncodeGZip: return new EncoderGZip();
                case ZipType.Encode: return new EncodeHelper();
                default: throw new InvalidOperationException("Неожиданный тип архиватора");
            }
        }

        /// <summary>
        /// Reassembles the packet layout. Each byte array is parsed into a ZipPacketResponced, and
        /// the document id and packet count are checked. Repeated fragments from padding are
        /// dropped, and the payloads are joined in packet order and unpacked.
        /// </summary>
        private string unzipQrCodes(IEnumerable<byte[]> sourceDatas, ZipType zipType)
        {
            List<ZipPacketResponced> toUnzipList = new List<ZipPacketResponced>();

            foreach (byte[] sourceData in sourceDatas)
            {
               toUnzipList.Add(new ZipPacketResponced(sourceData));
            }


            // All fragments must carry the same DocId; fragments from two documents throw.
            int docsCount = (from a in toUnzipList
                             select a.DocId).Distinct().ToList().Count;
            if (docsCount > 1) throw new InvalidOperationException("В переданном массиве данных есть фрагменты принадлежащие разным документам");

            // The number of distinct packet numbers must equal TotalPacket of the first fragment,
            // and repeats are allowed: with TotalPacket 3, numbers 0, 1, 2, 0 pass while 0, 1, 1
            // throw. An empty input makes First throw InvalidOperationException.
            int cnt = (from a in toUnzipList 
                        select a.PacketNum).Distinct().ToList().Count();

            if (toUnzipList.First().TotalPacket != cnt)
            {
                throw new InvalidOperationException("Количество переданных пакетов не совпадает с необходимым для распаковки количеством пакетов данных");
            }

            // Keeps the first fragment for each distinct Key, so repeated scans are written only
            // once.
            List<ZipPacketResponced> toUnzipGroupList = (from a in toUnzipList
                                                         select a.Key).Distinct().ToList().
                Select(a => toUnzipList.First(a1 => a1.Key == a)).ToList();


            using (MemoryStream ms = new MemoryStream())
            {
                // Payloads are joined in PacketNum order, whatever order the images were passed
                // in.
                foreach (var zipPacketResponced in toUnzipGroupList.OrderBy(a=>a.PacketNum))
                {
                    ms.Write(zipPacketResponced.Data, 0, zipPacketResponced.Data.Length);
                }
                return this.GetZIP(zipType).UnzipStream(ms);
            }
        }

        /// <summary>
        /// Counts parts only. For each level from H to L it cuts the archived text using that
        /// level's 85-module range and returns the count as soon as it is at most qrCodeCount. If
        /// no level fits, it returns the count for L, which exceeds qrCodeCount, instead of
        /// throwing.
        /// </summary>
        private int getZipCompressedQrCodesUniqCount(string data, Guid docId, int qrCodeCount, out ErrorCorrectionLevelExternal ecl, out int compressedSize, int imgSize, ZipType zipType)
        {
            ecl = ErrorCorrectionLevelExternal.L;
            compressedSize = 0;

            Encoding encoding = EncodeHelper.GetEncoding();
            string zippedData = this.GetZIP(zipType).ZipString(data);
            compressedSize = zippedData.Length;
            byte totalPackets = 0;
            foreach (var eclRange in __eclRanges)
            {   
                ecl = eclRange.ErrCorrLevel;
                // Single throws if a level's table has no 85-module range or has more than one.
                var matrix85Ranges = eclRange.RangeList.Single(a => a.MatrixSize == MATRIX_SIZE_85);

                // The GUID's default string form has 36 characters, so with a two-digit packet
                // number and total each prefix is 40 characters while both stay below 100.
                byte[] docIdBytes = encoding.GetBytes(docId.ToString());
                byte packetNum = 0;
                // This prefix never advances packetNum because only its length matters when
                // counting. totalPackets is captured and declared outside the loop, so from the
                // second level on the prefix carries the previous level's count.
                Func<string> createPart = () =>
                {
                    string docIdStr = encoding.GetString(docIdBytes);
                    return string.Format("{0}{1:D2}{2:D2}", docIdStr, packetNum, totalPackets);
                };


                var parts = evenMatrixDataRanges(zippedData, createPart, matrix85Ranges, ref packetNum);
                // The part count is cast to byte, so it wraps above 255.
                totalPackets = (byte)parts.Length;
                packetNum = 0;

                if (totalPackets <= qrCodeCount)
                {
                    return totalPackets;
                }
            }
            return totalPackets;
        }

        /// <summary>
        /// Picks the first level, H to L, whose 85-module range cuts the archived text into at most
        /// qrCodeCount parts. It renders each part and pads the list to qrCodeCount by repeating
        /// the images in order.
        /// </summary>
        private IEnumerable<byte[]> getZipCompressedQrCodes(string data, Guid docId, int qrCodeCount, out ErrorCorrectionLevelExternal ecl, out int uniqCount, out int compressedSize, int imgSize, ZipType zipType)
        {
            List<byte[]> res = new List<byte[]>();

            ecl = ErrorCorrectionLevelExternal.L;
            compressedSize = 0;
            uniqCount = 0;

            Encoding encoding = EncodeHelper.GetEncoding();
            string zippedData = this.GetZIP(zipType).ZipString(data);
            compressedSize = zippedData.Length;
            foreach (var eclRange in __eclRanges)
            {   
                ecl = eclRange.ErrCorrLevel;
                var matrix85Ranges = eclRange.RangeList.Single(a => a.MatrixSize == MATRIX_SIZE_85);

                byte[] docIdBytes = encoding.GetBytes(docId.ToString());
                byte packetNum = 0;
                // Declared inside the loop, so each level's counting pass formats the total as 00.
                // Two digits keep the prefix as long as the final one while the count is below
                // 100.
                byte totalPackets = 0;
                Func<string> createPart = () =>
                {
                    string docIdStr = encoding.GetString(docIdBytes);
                    return string.Format("{0}{1:D2}{2:D2}", docIdStr, packetNum, totalPackets);
                };


                // Counting pass: every prefix carries packet number 00.
                var parts = evenMatrixDataRanges(zippedData, createPart, matrix85Ranges, ref packetNum);
                totalPackets = (byte)parts.Length;
                packetNum = 0;

                if (totalPackets <= qrCodeCount)
                {
                    // Numbering pass: each prefix built by SplitOnParts takes the next number 00,
                    // 01, 02 and the real total. evenMatrixDataRanges resets this same captured
                    // packetNum through its ref parameter before each split it tries, so numbering
                    // restarts for every part length tried.
                    createPart = () =>
                    {
                        string docIdStr = encoding.GetString(docIdBytes);
                        return string.Format("{0}{1:D2}{2:D2}", docIdStr, packetNum++, totalPackets);
                    };
                    parts = evenMatrixDataRanges(zippedData, createPart, matrix85Ranges, ref packetNum);

                    foreach (var s in parts)
                    {
                        // Each part becomes a square BMP of imgSize pixels at this level; the
                        // matrix size is not reported.
                        var imageBytes = this.getCodeByteArray(BarcodeFormat.QR_CODE, s, imgSize, imgSize, ImageFormat.Bmp, eclRange.ErrCorrLevel);
                        res.Add(imageBytes);
                    }
                    // Number of distinct packets; everything added after this point is a copy.
                    uniqCount = res.Count;

                    // Snapshot of the distinct images, so the cycling index below wraps over them
                    // and not over the growing result.
                    var packetsToClone = res.ToList();

                    // Pads by cycling. With 3 distinct images and qrCodeCount 7 the copies are of
                    // images 0, 1, 2 and 0, giving 7 in all. Each copy is a new array, and nothing
                    // is added when uniqCount already reaches qrCodeCount.
                    for (int i = uniqCount, j = 0; i < qrCodeCount; i++, j++)
                    {
                        if (j >= packetsToClone.Count)
                        {
                            j = 0;
                        }
                        byte[] bytes = packetsToClone[j];
                        byte[] bytesClone = new byte[bytes.Length];
                        bytes.CopyTo(bytesClone, 0);
                        res.Add(bytesClone);
                    }

                    return res;
                }
            }
            // Reached only when even level L needs more than qrCodeCount parts.
            throw new InvalidOperationException(string.Format("Формируемое количество QrCode превышает заданный предел {0}", qrCodeCount));
        }

        /// <summary>
        /// Searches part lengths from BytesTo down to BytesFrom and keeps the first split whose
        /// shortest part is at least BytesFrom, so no trailing part falls below the range. With a
        /// range of 80 to 100 it tries 100, 99, 98 and stops at the first length where every part
        /// has 80 characters or more. If no length qualifies, the split for BytesFrom is returned;
        /// if BytesTo is below BytesFrom the loop never runs and null is returned.
        /// </summary>
        private static string[] evenMatrixDataRanges(string strToQrCodes, Func<string> createPrefix, EclRange eclRange, ref byte packetNum)
        {
            string[] res = null;

            for (int i = eclRange.BytesTo; i >= eclRange.BytesFrom; i--)
            {

                // Restarts numbering before each attempt, since the caller's prefix function may
                // advance packetNum while SplitOnParts builds parts.
                packetNum = 0;

                res = strToQrCodes.SplitOnParts(i, createPrefix);

                if (res.Min(a => a.Length) >= eclRange.BytesFrom)
                {
                    break;
                }
            }
            return res;
        }

        /// <summary>
        /// Проверить, поместятся ли данные в qr-коды самого первого уровня
        /// </summary>
        /// <param name="qrCodeData"></param>
        /// <param name="pushInQr1"></param>
        /// <param name="pushInQr2"></param>
        /// <param name="pushInQr3"></param>
        /// <returns></returns>
        private bool isInSizeFirstPageQrCodes(QrCodeInfo qrCodeData, out ErrorCorrectionLevelExternal ecl, out int encodedLen, out int len1, out int len2, out int len3, out EclRange eclRange1, out EclRange eclRange2, out EclRange eclRange3)
        {
            ecl = ErrorCorrectionLevelExternal.L;
            // The reported length excludes any prefix.
            encodedLen = qrCodeData.Data.Length;
            len1 = len2 = len3 = 0;
            eclRange1 = eclRange2 = eclRange3 = null;

            // Tries levels from H to L, passing a fresh clone each time because the per-level
            // check trims Data. On success ecl and the out values describe that level; when none
            // fits, ecl is left at L and every length is 0.
            foreach (var eclRanges in __eclRanges)
            {
                ecl = eclRanges.ErrCorrLevel;
                if (this.isInSizeFirstPageQrCodesWithEclRange(qrCodeData.Clone(), eclRanges, out len1, out len2, out len3,  out eclRange1, out eclRange2, out eclRange3))
                {
                    return true;
                }
            }

            return false;
        }

        private bool isInSizeFirstPageQrCodesWithEclRange(QrCodeInfo qrCodeData, EclRanges eclRanges, out int len1, out int len2, out int len3, out EclRange eclRange1, out EclRange eclRange2, out EclRange eclRange3)
        {
            len1 = len2 = len3 = 0;
            eclRange1 = eclRange2 = eclRange3 = null;

            // Length of a prefix built for this data with number and count 0 and type EncodeGZip;
            // this many characters are reserved in each code.
            int fakePrefixLen = new QrCodePrefix(qrCodeData, ZipType.EncodeGZip, 0, 0).ToString().Length;

            int fullDataLen = qrCodeData.Data.Length;

            // The first code of a page always uses this level's 69-module range.
            EclRange eclRange69 = eclRanges.RangeList.Single(a => a.MatrixSize == MATRIX_SIZE_69);
            eclRange1 = eclRange69;

            // The comparison is strictly below BytesTo. If the range ends at 100 and the prefix
            // has 30 characters, 69 data characters fit in one code but 70 do not.
            if (fullDataLen + fakePrefixLen < eclRange69.BytesTo)
            {
                len1 = fullDataLen;
                return true;
            }
            
            // Otherwise the first code takes as much as its range allows, and the remainder,
            // trimmed from Data, must fit in at most two lower codes at the same level. With
            // BytesTo 100, a 30-character prefix and 250 characters, this gives 70 here and 180
            // for the lower codes.
            len1 = eclRange69.BytesTo - fakePrefixLen;
            qrCodeData.Data = qrCodeData.Data.Substring(len1);

            if (!this.isInsizeLowerQrCodesWithEclRange(qrCodeData.Clone(),  eclRanges, out len2, out len3, out eclRange2, out eclRange3))
            {
                // Clears the outputs so a level that fails reports nothing.
                len1 = len2 = len3 = 0;
                eclRange1 = eclRange2 = eclRange3 = null;

                return false;
            }

            return true;
        }

        /// <summary>
        /// Получить qr-коды, содержащих в себе сжатые данные
        /// </summary>
        /// <param name="data"></param>
        /// <param name="encodedLen"></param>
        /// <param name="size1"></param>
        /// <param name="size2"></param>
        /// <param name="size3"></param>
        /// <param name="clOut"></param>
        /// <returns></returns>
        private IEnumerable<byte[]> getFirstPageQrCodes(QrCodeInfo qrCodeData,  out int encodedLen, out byte size1, out byte size2, out byte size3, out ErrorCorrectionLevelExternal clOut, out ZipType zipType)
        {
            encodedLen = size1 = size2 = size3 = 0;
            clOut = ErrorCorrectionLevelExternal.L;



            List<byte[]> res = new List<byte[]>();
            QrCodeInfo qrCodeDataClone;

            string encodedData;
            // Overwrites Data on the object it was given; the public wrapper passes a clone.
            zipType = this.getBestArc(qrCodeData.Data, out encodedData);
            qrCodeData.Data = encodedData;

            int len1, len2, len3;
            EclRange eclRange1, eclRange2, eclRange3;
            // Same search as IsInSizeFirstPageQrCodes, run on the archived text; throws when no
            // level fits.
            if (!this.isInSizeFirstPageQrCodes(qrCodeData, out clOut, out encodedLen, out len1, out len2, out len3, out eclRange1, out eclRange2, out eclRange3))
            {
                throw new InvalidOperationException("Данные не помещаются в QR-Коды");
            }


            // Copies of out parameters, because C# lambdas cannot capture out parameters and the
            // render functions below need both values.
            ZipType zipType_ = zipType;
            ErrorCorrectionLevelExternal clOut_ = clOut;
            string str;
            // Number of distinct codes, written into every prefix as the count: 3 when a third
            // part exists, 2 when only a second does, otherwise 1.
            byte cnt = 1;
            if (len3 > 0)
            {
                cnt = 3;
            } 
            else if (len2 > 0)
            {
                cnt = 2;
            } else
            {
                cnt = 1;
            }

            int scale;
            byte size1_, size2_, size3_;
            // Renders the leading len1 characters as code 1 of cnt. The image side is the largest
            // multiple of the matrix side not above 138, so a 69-module matrix gives scale 2 and
            // 138 pixels. The same array instance is added count times, and the reported size
            // comes from the encoder.
            Func<byte, byte> pushInQr1 = count =>
            {
                qrCodeDataClone = qrCodeData.Clone();
                str = encodedData.Substring(0, len1);
                qrCodeDataClone.Data = str;
                str = this.addPrefixToQrData(qrCodeDataClone, zipType_, str, 1, cnt);

                scale = 138 / eclRange1.MatrixSize;
                var imageSize = (byte)(eclRange1.MatrixSize * scale);
                if (imageSize > 138)
                {
                    imageSize = 138;
                }

                var bytes = getCodeByteArray(BarcodeFormat.QR_CODE, str, imageSize, imageSize, ImageFormat.Bmp, clOut_, out size1_);
                for (int i = 0; i < count; i++)
                {
                    res.Add(bytes);
                }

                return size1_;
            };
            
            // Renders characters len1 to len1 + len2 as code 2 with a 170-pixel limit; a 77-module
            // matrix gives scale 2 and 154 pixels.
            Func<byte, byte> pushInQr2 = count =>
            {
                qrCodeDataClone = qrCodeData.Clone();
                str = encodedData.Substring(len1, len2);
                qrCodeDataClone.Data = str;
                str = this.addPrefixToQrData(qrCodeDataClone, zipType_, str, 2, cnt);

                scale = 170 / eclRange2.MatrixSize;
                var imageSize = (byte)(eclRange2.MatrixSize * scale);
                if (imageSize > 170)
                {
                    imageSize = 170;
                }

                var bytes = getCodeByteArray(BarcodeFormat.QR_CODE, str, imageSize, imageSize, ImageFormat.Bmp, clOut_, out size2_);
                for (int i = 0; i < count; i++)
                {
                    res.Add(bytes);
                }

                return size2_;
            };

            // Renders the len3 characters that follow the first two parts as code 3; a 41-module
            // matrix gives scale 4 and 164 pixels.
            Func<byte, byte> pushInQr3 = count =>
            {
                qrCodeDataClone = qrCodeData.Clone();
                str = encodedData.Substring(len1 + len2, len3);
                qrCodeDataClone.Data = str;
                str = this.addPrefixToQrData(qrCodeDataClone, zipType_, str, 3, cnt);

                scale = 170 / eclRange3.MatrixSize;
                var imageSize = (byte)(eclRange3.MatrixSize * scale);
                if (imageSize > 170)
                {
                    imageSize = 170;
                }

                var bytes = getCodeByteArray(BarcodeFormat.QR_CODE, str, imageSize, imageSize, ImageFormat.Bmp, clOut_, out size3_);
                for (int i = 0; i < count; i++)
                {
                    res.Add(bytes);
                }

                return size3_;
            };


            // The page always gets three images: one code three times, the first code once and the
            // second twice, or three distinct codes. Sizes of codes that are not produced stay 0.
            if (cnt == 1)
            {
                size1 = pushInQr1(3);
            } else if (cnt == 2)
            {
                size1 = pushInQr1(1);
                size2 = pushInQr2(2);
            } else
            {
                size1 = pushInQr1(1);
                size2 = pushInQr2(1);
                size3 = pushInQr3(1);
            }
            return res;

        }

        /// <summary>
        /// [ObsoleteAttribute("parseFirstPageQrCodesComplex instead", false)]
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        [Obsolete]
        private QrCodeInfo parseFirstPageQrCodes(params string[] datas)
        {
            List<QrCodePrefix> prefixesList = new List<QrCodePrefix>();

            foreach (var data in datas)
            {
                // Empty or null strings are skipped, so codes that could not be read may be passed
                // as empty.
                if (!string.IsNullOrEmpty(data))
                {
                    prefixesList.Add(QrCodePrefix.Parse(data));
                }
            }

            if (prefixesList.Count == 0)
            {
                // Thrown when every string was empty.
                throw new ArgumentNullException("Хотя бы одна строка данных должна быть значимой");
            }


            if (prefixesList.Count(a=>!a.IsCompatibleWithCurrVersion) > 0)
            {
                throw new InvalidOperationException(NO_COMPATIBLE_VERSION_STRING);
            }

            
            // Every parsed prefix, repeats included, goes to UnzipMany; unlike the Complex
            // variant, repeated codes are not compared first.
            return QrCodePrefix.UnzipMany(prefixesList.ToArray());
        }

        /// <summary>
        /// Разбор первого уровня qr-кодов (возврат кода ошибки и информацию об ошибки - альтернативный вариант)
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        private QrCodeComplexContainer parseFirstPageQrCodesComplex(string[] datas)
        {
            QrCodeComplexContainer container = new QrCodeComplexContainer();
            // Pairs each parsed prefix with its raw text so codes sharing a number can be compared
            // character by character.
            List<KeyValuePair<QrCodePrefix, string>> checkItems = new List<KeyValuePair<QrCodePrefix, string>>();
            container.QrCodePrefixList = new List<QrCodePrefix>();

            foreach (var data in datas)
            {
                if (!string.IsNullOrEmpty(data))
                {
                    QrCodePrefix qrCodePrefix = QrCodePrefix.Parse(data);
                    container.QrCodePrefixList.Add(qrCodePrefix);
                    checkItems.Add(new KeyValuePair<QrCodePrefix, string>(qrCodePrefix, data));
                }
            }

            // Runs before the empty check; with no strings it passes, and the empty check below
            // throws.
            if (!this.checkFirstPageQrCodes(checkItems))
            {
                throw new QrCodeParseException("Qr-коды содержат ошибки. Распаковка невозможна");
            }

            if (container.QrCodePrefixList.Count == 0)
            {
                throw new ArgumentNullException("Хотя бы одна строка данных должна быть значимой");
            }


            if (container.QrCodePrefixList.Count(a => !a.IsCompatibleWithCurrVersion) > 0)
            {
                throw new InvalidOperationException(NO_COMPATIBLE_VERSION_STRING);
            }



            // Unpacks all prefixes, repeats included; empty resulting Data counts as a parse
            // failure.
            container.QrCodeInfo = QrCodePrefix.UnzipMany(container.QrCodePrefixList.ToArray());

            if (string.IsNullOrEmpty(container.QrCodeInfo.Data))
            {
                throw new QrCodeParseException("Qr-коды содержат ошибки. Распаковка невозможна");
            }

            return container;
        }

        /// <summary>
        /// Returns false when two codes carry the same prefix Number but different raw text, and a
        /// code whose number appears only once is not checked. A first page holding one code three
        /// times passes only if all three scans agree under IsEqualsByChars.
        /// </summary>
        private bool checkFirstPageQrCodes(List<KeyValuePair<QrCodePrefix, string>> checkItems)
        {
            foreach (var item in checkItems.OrderBy(a => a.Key.Number))
            {
                List<KeyValuePair<QrCodePrefix, string>> itemList = checkItems.Where(a => a.Key.Number == item.Key.Number).ToList();
                if (itemList.Count == 1)
                {
                    continue; //Qr-код в единственном экземпляре - проверять не надо                    
                }
                else
                {
                    for (int i = 0; i < itemList.Count; i++)
                    {
                        var groupItem = itemList[i];
                        for (int j = i + 1; j < itemList.Count; j++)
                        {
                            if (!groupItem.Value.IsEqualsByChars(itemList[j].Value))
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Tries levels H to L on a fresh clone each time and returns the first fit, with eclRanges
        /// naming that level. On failure eclRanges is the last level tried, L, and the lengths and
        /// ranges are 0 and null.
        /// </summary>
        private bool isInsizeLowerQrCodes(QrCodeInfo qrCodeData, out EclRanges eclRanges, out int len1, out int len2, out EclRange eclRange1, out EclRange eclRange2)
        {
            len1 = len2 = 0;
            eclRanges = null;
            eclRange1 = eclRange2 = null;

            foreach (var eclRangesItem in __eclRanges)
            {
                eclRanges = eclRangesItem;

                if (this.isInsizeLowerQrCodesWithEclRange(qrCodeData.Clone(), eclRangesItem, out len1, out len2, out eclRange1, out eclRange2))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Проверка, поместятся ли данные в qr-коды нижнего уровня
        /// </summary>
        /// <param name="qrCodeData"></param>
        private bool isInsizeLowerQrCodesWithEclRange(QrCodeInfo qrCodeData, EclRanges eclRanges, out int len1, out int len2, out EclRange eclRange1, out EclRange eclRange2)
        {
            len1 = len2 = 0;


            // Characters reserved for the prefix in each code, measured with number and count 0.
            int fakePrefixLen = new QrCodePrefix(qrCodeData, ZipType.EncodeGZip, 0, 0).ToString().Length;


            int dataLen = qrCodeData.Data.Length;
            eclRange1 = eclRange2 = null;
            // The level is rejected when none of its ranges covers the bare data length.
            // SingleOrDefault throws if two ranges of one level cover the same length.
            var eclRange = eclRanges.RangeList.SingleOrDefault(a => a.BytesFrom <= dataLen && a.BytesTo >= dataLen);
            if (eclRange == null) return false;

            // The bare data fits a matrix of at most 85 modules; the prefix now decides whether
            // one code is enough.
            if (eclRange.MatrixSize <= MATRIX_SIZE_85)
            {
                // Range for data plus prefix. If its matrix is below 85 modules, one code carries
                // everything and len2 stays 0.
                eclRange = eclRanges.RangeList.SingleOrDefault(a => a.BytesFrom <= (dataLen + fakePrefixLen) && a.BytesTo >= (dataLen + fakePrefixLen));
                eclRange1 = eclRange;

                if (eclRange.MatrixSize < MATRIX_SIZE_85)
                {
                    len1 = dataLen;
                    len2 = 0;
                    return true;
                }

                // With the prefix added, the code would need 85 modules or more, so the data is
                // halved and the second half takes the odd character: 171 characters give 85 and
                // 86.
                len1 = dataLen / 2;
                len2 = dataLen - len1;

                int len_1 = len1, len_2 = len2;  //Led to Closure  
                // Each half is looked up with its own prefix added, since every lower code carries
                // one.
                eclRange1 = eclRanges.RangeList.SingleOrDefault(a => a.BytesFrom <= (len_1 + fakePrefixLen) && a.BytesTo >= (len_1 + fakePrefixLen));
                eclRange2 = eclRanges.RangeList.SingleOrDefault(a => a.BytesFrom <= (len_2 + fakePrefixLen) && a.BytesTo >= (len_2 + fakePrefixLen));

                return true;
            }

            // The bare data needs more than 85 modules. It is halved the same way and accepted
            // only if each half with its prefix maps to a matrix of at most 85 modules.
            len1 = dataLen / 2;
            len2 = dataLen - len1;

            int len_1_ = len1, len_2_ = len2; //Led to Closure
            eclRange1 = eclRanges.RangeList.SingleOrDefault(a => a.BytesFrom <= (len_1_ + fakePrefixLen) && a.BytesTo >= (len_1_ + fakePrefixLen));
            eclRange2 = eclRanges.RangeList.SingleOrDefault(a => a.BytesFrom <= (len_2_ + fakePrefixLen) && a.BytesTo >= (len_2_ + fakePrefixLen));

            bool res = eclRange1.MatrixSize <= MATRIX_SIZE_85 && eclRange2.MatrixSize <= MATRIX_SIZE_85;
            if (!res)
            {
                // Clears the outputs when the halves do not fit.
                len2 = len1 = 0;
                eclRange1 = eclRange2 = null;
            }
            return res;
        }       

        /// <summary>
        /// Получить байтовый массив с qr-кодами нижнего уровня
        /// </summary>
        /// <param name="qrCodeData"></param>
        /// <param name="size1"></param>
        /// <param name="size2"></param>
        /// <param name="errCorrLevel"></param>
        /// <returns></returns>
        private IEnumerable<byte[]> getLowerQrCodes(QrCodeInfo qrCodeData, out byte size1, out byte size2, out ErrorCorrectionLevelExternal clOut, out ZipType zipType)
        {
            List<byte[]> res = new List<byte[]>();
            size1 = 0;
            size2 = 0;


            string encodedData;
            // Overwrites Data; the public wrapper passes a clone.
            zipType = this.getBestArc(qrCodeData.Data, out encodedData);
            qrCodeData.Data = encodedData;

            

            EclRanges eclRanges;
            int len1 = 0, len2 = 0;
            EclRange eclRange1 = null, eclRange2 = null;
            // Fails when even level L cannot fit the data into two codes of at most 85 modules.
            if (!this.isInsizeLowerQrCodes(qrCodeData, out eclRanges, out len1, out len2, out eclRange1, out eclRange2))
            {
                throw new InvalidOperationException(string.Format("Размерность матрицы превышает {0} единиц", MATRIX_SIZE_85));
            }

            clOut = eclRanges.ErrCorrLevel;

            // The data fits one code. It is rendered as code 1 of 1 and a copied array of the same
            // image is added, so the lower section always returns two images and size2 repeats
            // size1.
            if (len2 == 0)
            {
                encodedData = this.addPrefixToQrData(qrCodeData, zipType, encodedData, 1, 1);


                // The image side is the largest multiple of the matrix side not above 170: 85
                // modules give 170 pixels, 57 give 114.
                int scale = 170 / eclRange1.MatrixSize;
                var imageSize = (byte)(eclRange1.MatrixSize * scale);
                if (imageSize > 170)
                {
                    imageSize = 170;
                }
                var imageBytes = this.getCodeByteArray(BarcodeFormat.QR_CODE, encodedData, imageSize, imageSize, ImageFormat.Bmp, clOut, out size1);
                res.Add(imageBytes);

                byte[] clone = new byte[imageBytes.Length];
                imageBytes.CopyTo(clone, 0);
                res.Add(clone);

                size2 = size1;
            }
            else
            {

                // Two distinct codes, prefixed 1 of 2 and 2 of 2; the second half holds the extra
                // character when the length is odd.
                string str1 = this.addPrefixToQrData(qrCodeData, zipType, encodedData.Substring(0, len1), 1, 2);
                string str2 = this.addPrefixToQrData(qrCodeData,  zipType, encodedData.Substring(len1, len2), 2, 2);

                int scale = 170 / eclRange1.MatrixSize;
                var imageSize = (byte)(eclRange1.MatrixSize * scale);
                if (imageSize > 170)
                {
                    imageSize = 170;
                }
                var imageBytes1 = this.getCodeByteArray(BarcodeFormat.QR_CODE, str1, imageSize, imageSize, ImageFormat.Bmp, clOut, out size1);
                res.Add(imageBytes1);

                // The second code may map to a different matrix than the first, so its scale comes
                // from its own range.
                scale = 170 / eclRange2.MatrixSize;
                imageSize = (byte)(eclRange2.MatrixSize * scale);
                if (imageSize > 170)
                {
                    imageSize = 170;
                }
                var imageBytes2 = this.getCodeByteArray(BarcodeFormat.QR_CODE, str2, imageSize, imageSize, ImageFormat.Bmp, clOut, out size2);

                res.Add(imageBytes2);
            }

            return res;
        }

        /// <summary>
        /// [ObsoleteAttribute("parseLowerQrCodesComlex instead", false)]
        /// </summary>
        /// <param name="data1"></param>
        /// <param name="data2"></param>
        /// <returns></returns>
        [Obsolete]
        private QrCodeInfo parseLowerQrCodes(string data1, string data2)
        {
            if (string.IsNullOrEmpty(data1) && string.IsNullOrEmpty(data2))
            {
                throw new ArgumentException("Оба аргумента не могут иметь значение null");
            }
            QrCodePrefix qrCodePrefix;
            // Only the first string present: it must be a standalone code, number 1 of count 1, or
            // part of the data is missing.
            if (!string.IsNullOrEmpty(data1) && string.IsNullOrEmpty(data2))
            {
                qrCodePrefix = QrCodePrefix.Parse(data1);
                if (!qrCodePrefix.IsCompatibleWithCurrVersion)
                {
                    throw new InvalidOperationException(NO_COMPATIBLE_VERSION_STRING);
                }

                if (qrCodePrefix.Number == qrCodePrefix.Count && qrCodePrefix.Number == 1)
                    return qrCodePrefix.UnzipNoPrefixData(); 
                
                throw new InvalidOperationException("Отсутствует часть информации, необходимая для распаковки данных");
            } 
            
            // Only the second string present: the same standalone rule applies to it.
            if (string.IsNullOrEmpty(data1) && !string.IsNullOrEmpty(data2)) 
            {
                qrCodePrefix = QrCodePrefix.Parse(data2);
                if (!qrCodePrefix.IsCompatibleWithCurrVersion)
                {
                    throw new InvalidOperationException(NO_COMPATIBLE_VERSION_STRING);
                }

                if (qrCodePrefix.Number == qrCodePrefix.Count && qrCodePrefix.Number == 1)
                    return qrCodePrefix.UnzipNoPrefixData();
                
                throw new InvalidOperationException("Отсутствует часть информации, необходимая для распаковки данных");
            }
            
            qrCodePrefix = QrCodePrefix.Parse(data1);
            if (!qrCodePrefix.IsCompatibleWithCurrVersion)
            {
                throw new InvalidOperationException(NO_COMPATIBLE_VERSION_STRING);
            }

            // Both strings present and the first is standalone: the second is not read.
            if (qrCodePrefix.Number == qrCodePrefix.Count && qrCodePrefix.Number == 1)
                return qrCodePrefix.UnzipNoPrefixData();

            // Otherwise both are parsed and unpacked together in the order given.
            QrCodePrefix qrCodePrefix2 = QrCodePrefix.Parse(data2);

            return QrCodePrefix.UnzipMany(qrCodePrefix, qrCodePrefix2);
        }

        /// <summary>
        /// Разбор нижнего уровня qr-кодов (возврат кода ошибки и информацию об ошибки - альтернативный вариант)
        /// </summary>
        /// <param name="data1"></param>
        /// <param name="data2"></param>
        /// <returns></returns>
        private QrCodeComplexContainer parseLowerQrCodesComplex(string data1, string data2)
        {
            QrCodeComplexContainer container = new QrCodeComplexContainer();
            container.QrCodePrefixList = new List<QrCodePrefix>();
            if (string.IsNullOrEmpty(data1) && string.IsNullOrEmpty(data2))
            {
                throw new ArgumentException("Оба аргумента не могут иметь значение null");
            }

            QrCodePrefix qrCodePrefix;
            // A single present string follows the same standalone rule as the obsolete variant;
            // its prefix is recorded in the container before the checks.
            if (!string.IsNullOrEmpty(data1) && string.IsNullOrEmpty(data2))
            {
                qrCodePrefix = QrCodePrefix.Parse(data1);
                container.QrCodePrefixList.Add(qrCodePrefix);
                if (!qrCodePrefix.IsCompatibleWithCurrVersion)
                {
                    throw new InvalidOperationException(NO_COMPATIBLE_VERSION_STRING);
                }

                if (qrCodePrefix.Number == qrCodePrefix.Count && qrCodePrefix.Number == 1)
                {
                    container.QrCodeInfo = qrCodePrefix.UnzipNoPrefixData();
                    return container;
                }

                throw new InvalidOperationException("Отсутствует часть информации, необходимая для распаковки данных");
            }

            if (string.IsNullOrEmpty(data1) && !string.IsNullOrEmpty(data2))
            {
                qrCodePrefix = QrCodePrefix.Parse(data2);
                container.QrCodePrefixList.Add(qrCodePrefix);
                if (!qrCodePrefix.IsCompatibleWithCurrVersion)
                {
                    throw new InvalidOperationException(NO_COMPATIBLE_VERSION_STRING);
                }

                if (qrCodePrefix.Number == qrCodePrefix.Count && qrCodePrefix.Number == 1)
                {
                    container.QrCodeInfo = qrCodePrefix.UnzipNoPrefixData();
                    return container;
                }

                throw new InvalidOperationException("Отсутствует часть информации, необходимая для распаковки данных");
            }

            qrCodePrefix = QrCodePrefix.Parse(data1);
            container.QrCodePrefixList.Add(qrCodePrefix);
            if (!qrCodePrefix.IsCompatibleWithCurrVersion)
            {
                throw new InvalidOperationException(NO_COMPATIBLE_VERSION_STRING);
            }

            // The first code is standalone while a second string is also present, so the pair is
            // treated as one code scanned twice, the layout getLowerQrCodes produces for data that
            // fits one code.
            if (qrCodePrefix.Number == qrCodePrefix.Count && qrCodePrefix.Number == 1)
            {
                QrCodePrefix qrCodePrefix2_ = QrCodePrefix.Parse(data2);
                // Number may not exceed Count in either prefix; for the first it already equals
                // Count here.
                if (qrCodePrefix.Number > qrCodePrefix.Count || qrCodePrefix2_.Number > qrCodePrefix2_.Count)
                {
                    throw new InvalidOperationException("В одном из Qr-кодов значение Number превышает значение Count");
                }


                // Both prefixes must declare the same Count.
                if (qrCodePrefix2_.Count != qrCodePrefix.Count)
                {
                    throw new InvalidOperationException("Префиксы обоих QR-кодов содержат разное значение поля Number");
                }

                // When the raw texts differ, each is unpacked on its own with exceptions
                // swallowed. The result is accepted only when exactly one of them unpacks to
                // non-empty data, and that prefix alone is kept in the list.
                if (!data1.IsEqualsByChars(data2))
                {
                    container.QrCodePrefixList.Clear();

                    QrCodeInfo qrCodeInfo1 = null, qrCodeInfo2 = null;
                    try
                    {
                        qrCodeInfo1 = qrCodePrefix.UnzipNoPrefixData();
                    }
                    catch
                    {
                        qrCodeInfo1 = null;
                    }
                    try
                    {
                        qrCodeInfo2 = qrCodePrefix2_.UnzipNoPrefixData();
                    }
                    catch
                    {
                        qrCodeInfo2 = null;
                    }

                    if (qrCodeInfo1 != null && qrCodeInfo2 != null)
                    {
                        // Two different texts that both unpack leave no way to choose between
                        // them, so this is an error.
                        throw new QrCodeParseException("Оба qr-кода распарсились, при том, что исходные строки у них различны");
                    }
                    else if (qrCodeInfo1 != null && qrCodeInfo2 == null)
                    {
                        if (string.IsNullOrEmpty(qrCodeInfo1.Data))
                        {
                            throw new QrCodeParseException("Непредвиденная ошибка при разборе Qr-кодов");
                        }

                        container.QrCodePrefixList.Add(qrCodePrefix);
                        container.QrCodeInfo = qrCodeInfo1;
                        return container;
                    }
                    else if (qrCodeInfo1 == null && qrCodeInfo2 != null)
                    {
                        if (string.IsNullOrEmpty(qrCodeInfo2.Data))
                        {
                            throw new QrCodeParseException("Непредвиденная ошибка при разборе Qr-кодов");
                        }

                        container.QrCodePrefixList.Add(qrCodePrefix2_);
                        container.QrCodeInfo = qrCodeInfo2;
                        return container;
                    }

                        // Neither text unpacked.
                        throw new QrCodeParseException("Непредвиденная ошибка при разборе Qr-кодов");
                    
                }

                // Identical scans: the first one is unpacked.
                container.QrCodeInfo = qrCodePrefix.UnzipNoPrefixData();
                if (string.IsNullOrEmpty(container.QrCodeInfo.Data))
                {
                    throw new QrCodeParseException("Непредвиденная ошибка при разборе Qr-кодов");
                }
                return container;
            }

            QrCodePrefix qrCodePrefix2 = QrCodePrefix.Parse(data2);
            // Two parts of a two-code set must have numbers that differ by exactly one, in either
            // order: 1 and 2 or 2 and 1 pass, while 2 and 2 or 1 and 3 throw.
            if (Math.Abs(qrCodePrefix2.Number - qrCodePrefix.Number) != 1)
            {
                throw new QrCodeParseException("В переданных qr-кодах указаны несовместимые значения Number.");
            }
            container.QrCodePrefixList.Add(qrCodePrefix2);
            container.QrCodeInfo = QrCodePrefix.UnzipMany(qrCodePrefix, qrCodePrefix2);
            return container;
        }


        /// <summary>
        /// Генерация одного qr-кода с метоинформацией (это первая страница для сложных случаев)
        /// </summary>
        /// <param name="qrCodePrefix"></param>
        /// <returns></returns>
        private byte[] getUpperQrCode(QrCodeInfo qrCodeData)
        {
            byte matrixSize = 0;
            ErrorCorrectionLevelExternal ecl = ErrorCorrectionLevelExternal.L;

            string encodedData;
            ZipType zipType = this.getBestArc(qrCodeData.Data, out encodedData);
            qrCodeData.Data = encodedData;

            // The prefix marks this as code 1 of 1.
            encodedData = this.addPrefixToQrData(qrCodeData, zipType, encodedData, 1, 1);

             
            qrCodeData.Data = encodedData;
            // Picks the first level, H to L, with a range of at most 69 modules covering the
            // prefixed length; throws otherwise.
            if (!this.isInsizeUpperQrCode(qrCodeData, out matrixSize, out ecl))
            {
                throw new InvalidOperationException(string.Format("Размерность матрицы превышает {0} единиц", MATRIX_SIZE_69));    
            }

            
            // Looks the range up again at the chosen level without the 69-module limit; Single
            // throws if that level has no range or several covering the length.
            EclRanges eclRanges = __eclRanges.Single(a => a.ErrCorrLevel == ecl);
            int len = encodedData.Length;
            EclRange eclRange = eclRanges.RangeList.Single(a => a.BytesFrom <= len && a.BytesTo >= len);

            // The image side is the largest multiple of the matrix side not above 138: 69 modules
            // give 138 pixels, 45 give 135.
            int scale = 138 / eclRange.MatrixSize;
            int imageSize = eclRange.MatrixSize * scale;
            if (imageSize > 138)
            {
                imageSize = 138;
            }


            // Rendered at the chosen level; the matrix size is not reported.
            return getCodeByteArray(BarcodeFormat.QR_CODE, encodedData, imageSize, imageSize, ImageFormat.Bmp, eclRanges.ErrCorrLevel);
        }

        /// <summary>
        /// Проверяет, можно ли сжатые данные поместить в один qr-код
        /// </summary>
        /// <param name="data"></param>
        /// <param name="matrixSizeOut"></param>
        /// <param name="clOut"></param>
        /// <returns></returns>
        private bool isInsizeUpperQrCode(QrCodeInfo qrCodeData, out byte matrixSizeOut, out ErrorCorrectionLevelExternal clOut)
        {
            matrixSizeOut = 0; clOut = ErrorCorrectionLevelExternal.L;
            // Checks levels from H to L and stops at the first whose table has a range covering
            // the full length, prefix included, with a matrix of at most 69 modules. On failure
            // matrixSizeOut stays 0 and clOut stays L.
            foreach (var eclRanges in __eclRanges)
            {

                int len = qrCodeData.Data.Length;
                EclRange eclRange = eclRanges.RangeList.SingleOrDefault(a =>
                {
                    return a.BytesFrom <= len && a.BytesTo >= len && a.MatrixSize <= MATRIX_SIZE_69;
                });

                if (eclRange != null)
                {
                    clOut = eclRanges.ErrCorrLevel;
                    matrixSizeOut = eclRange.MatrixSize;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Парсинг первого qr-кода из сложной структуры
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private QrCodeInfo parseUpperQrCode(string data)
        {
            // Parses one prefixed code; an incompatible version throws before anything is
            // unpacked.
            QrCodePrefix qrCodePrefix = QrCodePrefix.Parse(data);
            if (!qrCodePrefix.IsCompatibleWithCurrVersion)
            {
                throw new InvalidOperationException(NO_COMPATIBLE_VERSION_STRING);
            }
            return qrCodePrefix.UnzipNoPrefixData();
        }

        /// <summary>
        /// Выбрать лучший тип архиватора
        /// </summary>
        /// <param name="data"></param>
        /// <param name="encodedData"></param>
        /// <returns></returns>
        private ZipType getBestArc(string data, out string encodedData)
        {
            // Writes the full text to the trace listeners, both before and after archiving.
            Trace.Write(string.Format("QrUtils.getBestArc():String (len={0}) before encode:\r\n{1}", data.Length, data));
            encodedData = data;
            // Starting point is the raw text and its length. An archiver replaces the choice only
            // with strictly shorter output, so among equal lengths the archiver earlier in ArcDict
            // stays chosen.
            var size = encodedData.Length;
            var encodedBestData = encodedData;
            ZipType zipType = ZipType.Encode;
            
            foreach(var arcItem in ArcDict)
            {
                // Checked for each archiver just before it runs; the first archiver that flags a
                // character ends the search with an exception.
                if (arcItem.Value.IsContainsWrongSymbols(data))
                {
                    throw new InvalidOperationException("Строка содержит символы, которые являются управляющими для кодирования строки");
                }
                encodedData = arcItem.Value.ZipString(data);
                if (encodedData.Length < size)
                {
                    size = encodedData.Length;
                    encodedBestData = encodedData;
                    zipType = arcItem.Key;
                }
            }

            Trace.Write(string.Format("QrUtils.getBestArc(): EncodeMethod:{0}\r\nString (len={1}) after encode:\r\n{2}", zipType,  encodedBestData.Length, encodedBestData));
            encodedData = encodedBestData;
            return zipType;
        }

        private EncodeHelper getEncodeHelper()
        {
            return new EncodeHelper();
        }
        /// <summary>
        /// Сформировать третий уровень информации перед  кодированием в QR-код
        /// Информация добавляется всегда, даже если генерируется один единственный qr-код
        /// </summary>
        /// <param name="encodedData"></param>
        /// <param name="num"></param>
        /// <param name="cnt"></param>
        /// <returns></returns>
        private string addPrefixToQrData(QrCodeInfo qrCodeData, ZipType zipType, string encodedData, byte num, byte cnt)
        {
            // The prefix is built from the whole QrCodeInfo plus the archiver type, this code's
            // number and the total count, and its text goes directly before the data: number 2
            // with count 3 marks the second of three codes.
            QrCodePrefix qrCodePrefix = new QrCodePrefix(qrCodeData, zipType, num, cnt);
            encodedData = string.Format("{0}{1}", qrCodePrefix.ToString(), encodedData);
            return encodedData;
        }

        /// <summary>
        /// Renders data at the requested size with no margin and at the given correction level,
        /// then returns the bytes of the image saved in outImageFormat. The lock serialises all
        /// rendering across instances and threads.
        /// </summary>
        private byte[] getCodeByteArray(BarcodeFormat format, string data, int outImgWidth, int outImgHeight, ImageFormat outImageFormat, ErrorCorrectionLevelExternal errCorrLevel)
        {
            lock(__getQRCodeLocker)
            {
                EncodingOptions encodingOptions = new EncodingOptions()
                {
                    Width = outImgWidth,
                    Height = outImgHeight,
                    Margin = 0
                };

                // Text is encoded with the character set ZXing lists for ECI value 22; the other
                // overload uses the same hint when measuring.
                encodingOptions.Hints[EncodeHintType.CHARACTER_SET] = CharacterSetECI.getCharacterSetECIByValue(22).EncodingName;
                encodingOptions.Hints[EncodeHintType.ERROR_CORRECTION] = __errQrCodeLevel[errCorrLevel];
                BarcodeWriter barcodeWriter = new BarcodeWriter();
                barcodeWriter.Format = format;
                barcodeWriter.Options = encodingOptions;

                // The bitmap and the stream are disposed once the bytes have been copied out.
                using (Bitmap qrCode = barcodeWriter.Write(data))
                using (MemoryStream ms = new MemoryStream())
                {
                    qrCode.Save(ms, outImageFormat);
                    ms.Position = 0;
                    return ms.ToArray();            
                }
            }
            
        }

        /// <summary>
        /// Same rendering as the overload above, plus the side length of the encoded QR matrix in
        /// modules.
        /// </summary>
        private byte[] getCodeByteArray(BarcodeFormat format, string data, int outImgWidth, int outImgHeight, ImageFormat outImageFormat, ErrorCorrectionLevelExternal errCorrLevel, out byte matrixSize)
        {
            lock(__getQRCodeLocker)
            {
                matrixSize = 0;
                EncodingOptions encodingOptions = new EncodingOptions()
                {
                    Width = outImgWidth,
                    Height = outImgHeight,
                    Margin = 0
                };

                encodingOptions.Hints[EncodeHintType.CHARACTER_SET] = CharacterSetECI.getCharacterSetECIByValue(22).EncodingName;
                encodingOptions.Hints[EncodeHintType.ERROR_CORRECTION] = __errQrCodeLevel[errCorrLevel];
                BarcodeWriter barcodeWriter = new BarcodeWriter();
                barcodeWriter.Format = format;
                barcodeWriter.Options = encodingOptions;

                // Encodes the text a second time with ZXing's encoder only to measure the matrix,
                // using the same level and hints as the writer.
                QRCode res = ZXing.QrCode.Internal.Encoder.encode(data, __errQrCodeLevel[errCorrLevel], encodingOptions.Hints);
                // The matrix's row count is its side length. QR sides are 17 + 4 × version, at
                // most 177, so the value fits a byte.
                matrixSize = (byte)(res.Matrix.Array.GetUpperBound(0) + 1);

                using (Bitmap qrCode = barcodeWriter.Write(data))
                using (MemoryStream ms = new MemoryStream())
                {
                    qrCode.Save(ms, outImageFormat);
                    ms.Position = 0;
                    return ms.ToArray();            
                }
            }
        }

        #endregion
    }
}
