using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using ZXing;
using ZXing.Common;
using ZXing.QrCode.Internal;

namespace QRLib
{
    using Shared.Base;
    using QRLib.Data;
    using _Res = Properties.Resources;
    using Contracts;

    /// <summary>
    /// Base for a page of QR codes: it picks a compression method, finds an error correction level
    /// at which the data fits the page's matrices, and draws each code.
    /// </summary>
    public abstract class BaseQrPage : BasePropertyChanged
    {

        #region Const data

        public const byte MATRIX_SIZE_85 = 85;
        public const byte MATRIX_SIZE_69 = 69;
        protected ReserveData _reserve = null;

        #endregion

        #region Private data

        protected static object __getQRCodeLocker;

        /// <summary>
        /// Коллекция для перевода коррекции ошибок из бизнес-уровня в ZXing
        /// </summary>
        static Dictionary<ErrorCorrectionLevelExternal, ErrorCorrectionLevel> __errQrCodeLevel;

        /// <summary>
        /// И список уровней коррекции в бизнес-терминах
        /// </summary>
        static List<ErrorCorrectionLevelExternal> _errorCorrectionLevelExternalList;

        /// <summary>
        /// Словарь типов сжатия с их исойными данными для ZIP-алгоритмов
        /// </summary>
        public static Dictionary<ZipType, byte> ArcEnum;
        /// <summary>
        /// Словарь типов сжатия с объектами ZIP-алгоритмов
        /// </summary>
        public static Dictionary<ZipType, iZipApi> ArcDict;
        
        /// <summary>
        /// список уровней максимального байт размера для каждого уровня ошибок для каждого кода по размеру матрицы 
        /// </summary>
        static List<EclRanges> __eclRanges;
        #endregion

        #region Protected data
        /// <summary>
        /// Получает массив размеров матриц, с которыми работает экземпляр страницы. Для первой страницы, это [69,85,85]
        /// </summary>
        protected virtual int[] matrixSizes { get { return null; } }

        protected IEnumerable<EclRanges> _eclRanges { get { return __eclRanges; } }

        #endregion

        /// <summary>
        /// Статический конструктор
        /// </summary>
        static BaseQrPage()
        {
            __getQRCodeLocker = new object();
            __errQrCodeLevel = new Dictionary<ErrorCorrectionLevelExternal, ZXing.QrCode.Internal.ErrorCorrectionLevel>()
            {
                {ErrorCorrectionLevelExternal.H, ErrorCorrectionLevel.H},
                {ErrorCorrectionLevelExternal.L, ErrorCorrectionLevel.L},
                {ErrorCorrectionLevelExternal.M, ErrorCorrectionLevel.M},
                {ErrorCorrectionLevelExternal.Q, ErrorCorrectionLevel.Q}
            };

            _errorCorrectionLevelExternalList = new List<ErrorCorrectionLevelExternal>()
            {
                ErrorCorrectionLevelExternal.H,
                ErrorCorrectionLevelExternal.Q,
                ErrorCorrectionLevelExternal.M,
                ErrorCorrectionLevelExternal.L
            };
            
            ArcEnum = new Dictionary<ZipType, byte>()
                               {
                    {ZipType.GZip, 0},
                    {ZipType.Encode, 2},
                    {ZipType.EncodeGZip, 3}
                               };
            
            // getBestArc runs every entry here, so a new algorithm whose IsContainsWrongSymbols
            // rejects strings the others accept makes encoding fail for all of them.
            ArcDict = new Dictionary<ZipType, iZipApi>()
                        {
                            {ZipType.GZip, new GZip.GZipArc(Encoder.EncodeHelper.GetEncoding(), false)},
                            {ZipType.Encode, new Encoder.EncodeHelper()},
                            {ZipType.EncodeGZip, new Encoder.EncoderGZip()}
                        };

            // Order matters: the size checks walk this list front to back and take the first level
            // that fits. The strongest correction (H) is therefore preferred and L is tried last,
            // and reordering changes which level is chosen for the same data.
            __eclRanges = new List<EclRanges>();
            lock (__getQRCodeLocker)
            {
                __eclRanges.Add(new EclRanges(ErrorCorrectionLevelExternal.H, _Res.QrCodeRanges30));
                __eclRanges.Add(new EclRanges(ErrorCorrectionLevelExternal.Q, _Res.QrCodeRanges25));
                __eclRanges.Add(new EclRanges(ErrorCorrectionLevelExternal.M, _Res.QrCodeRanges15));
                __eclRanges.Add(new EclRanges(ErrorCorrectionLevelExternal.L, _Res.QrCodeRanges7));
            }
        }

        /// <summary>
        /// Конструктор по умолчанию
        /// </summary>
        public BaseQrPage() { }

        /// <summary>
        /// Конструктор c заданным объектом для хранения информации о самой первой странице
        /// </summary>
        /// <param name="reserve"></param>
        public BaseQrPage(ReserveData reserve)
        {
            this._reserve = reserve;
        }

        /// <summary>
        /// Получико byte[] qr-кода
        /// </summary>
        /// <param name="format">Формат qr-кода</param>
        /// <param name="data">Строка для заполнения qr-кода</param>
        /// <param name="outImgWidth">Ширина итогового изображение</param>
        /// <param name="outImgHeight">Высота итогового изображения</param>
        /// <param name="outImageFormat">Формат результирующего файла</param>
        /// <param name="errCorrLevel">Уровень вспомогательных бит, наполняемых автоматически</param>
        /// <param name="matrixSize">Размер матрицы полученного qr-кода</param>
        /// <returns>Данный в бинарном представлении для формы 2</returns>
        protected byte[] getCodeByteArray(BarcodeFormat format, string data, int outImgWidth, int outImgHeight,
                                          ImageFormat outImageFormat, ErrorCorrectionLevelExternal errCorrLevel, out byte matrixSize)
        {
            // One static lock serves all pages, so only one code is encoded and drawn at a time in
            // the whole process.
            lock (__getQRCodeLocker)
            {
                matrixSize = 0;

                // Margin 0 leaves no quiet zone around the code in the image.
                var enOption = new EncodingOptions {Width = outImgWidth, Height = outImgHeight, Margin = 0};
                enOption.Hints[EncodeHintType.CHARACTER_SET] = CharacterSetECI.getCharacterSetECIByValue(22).EncodingName;
                // A level missing from __errQrCodeLevel throws KeyNotFoundException here.
                enOption.Hints[EncodeHintType.ERROR_CORRECTION] = __errQrCodeLevel[errCorrLevel];
                var drawObj = new BarcodeWriter {Format = format, Options = enOption};

                // This encode only reads the matrix side; drawObj.Write encodes the same data
                // again with the same hints to draw it. A QR side is 17 + 4 × version modules, at
                // most 177, so it fits in a byte.
                QRCode matrixObj = ZXing.QrCode.Internal.Encoder.encode(data, __errQrCodeLevel[errCorrLevel], enOption.Hints);
                matrixSize = (byte) (matrixObj.Matrix.Array.GetUpperBound(0) + 1);
                
                using (var bitMap = drawObj.Write(data))
                using (var ms = new MemoryStream())
                {
                    bitMap.Save(ms, outImageFormat);
                    ms.Position = 0;
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Парсит переданную строку на наличие служебных символов для различных ZIP-алгоритмов и ищет оптимальный способ кодирования искомой строки
        /// </summary>
        /// <param name="data">Строка с информацией</param>
        /// <param name="encodedData">Код преобразованной строки (большая пака: ОШИБОЧНАЯ)</param>
        /// <returns>Выранный байт кодирования</returns>
        protected ZipType getBestArc(string data, out string encodedData)
        {
            encodedData = data;
            int minLength = encodedData.Length;
            var bestData = encodedData;
            var bestArc = ZipType.Encode;

            foreach (var arc in ArcDict)
            {
                // One algorithm rejecting the string aborts the whole choice, even if other
                // algorithms could take it.
                if (arc.Value.IsContainsWrongSymbols(data))
                {
                    throw new InvalidOperationException("Строка содержит символы, которые являются управляющими для кодирования строки");
                }
                encodedData = arc.Value.ZipString(data);
                // Only a strictly shorter result wins, so on ties the one seen first is kept. With
                // raw 100, GZip 80 and Encode 70 characters, Encode wins with 70.
                if (encodedData.Length < minLength)
                {
                    minLength = encodedData.Length;
                    bestData = encodedData;
                    bestArc = arc.Key;
                }
            }
            encodedData = bestData;
            return bestArc;
        }

        /// <summary>
        /// Data spills over the matrices in the given order, and every code pays its own prefix.
        /// With sizes [69,85,85], prefix 10 and BytesTo 200/300/300, 700 characters leave 510 after
        /// the first code and 220 after the second, and 230 fits the third, so the result is true.
        /// The prefix is measured with EncodeGZip and zero numbers, whichever method is actually
        /// used.
        /// </summary>
        protected bool checkIsInSizeInEcl(QrCodeInfo qrCodeData, EclRanges eclRange, int[] sizes)
        {
            int fakePrefixLength = new QrCodePrefix(qrCodeData, ZipType.EncodeGZip, 0, 0).ToString().Length;
            int currentData = qrCodeData.Data.Length;
            foreach(var size in sizes)
            {
                var range = eclRange.RangeList.Single(a => a.MatrixSize == size);
                if(currentData + fakePrefixLength <= range.BytesTo)
                {
                    return true;
                }
                currentData -= range.BytesTo - fakePrefixLength;
            }
            return false;
        }
        /// <summary>
        /// Проверяет, помещаются ли данные в заданный формат qr-кодов
        /// </summary>
        /// <param name="qrCodeData">Описатель qr-кода для проверки</param>
        /// <param name="matrixSizes">Описание размеров qr-кодов для проверки</param>
        /// <param name="exceptEcl">Уровни коррекции ошибок, которые не проверяются в этой операции</param>
        /// <returns>Уровень коррекции ошибок, котрый можно использовать для уложения данных в qr-код, или null, если данные не получаются</returns>
        protected EclRanges checkIsInSize(QrCodeInfo qrCodeData, int[] matrixSizes, ErrorCorrectionLevelExternal[] exceptEcl = null)
        {
            var enumerable = _eclRanges;
            // Excluded levels are removed, and the remaining ones keep their H-to-L order, so the
            // first fitting one is the strongest allowed. Returns null when none fits.
            if (exceptEcl != null)
            {
                var join = from e in exceptEcl
                           join ec in _eclRanges on e equals ec.ErrCorrLevel
                           select ec;
                enumerable = _eclRanges.Except(join);
            }
            foreach (var range in enumerable)
            {
                if(checkIsInSizeInEcl(qrCodeData, range, matrixSizes))
                {
                    return range;
                }
            }
            return null;
        }

        protected byte[] getQrCodeBytes(QrCodeInfo q, ZipType arc, byte number, byte count, EclRanges eclRanges, byte QrCodeMatrixSize, int strIndex, int strLen)
        {
            byte matrixSize;
            var range = eclRanges.RangeList.Single(a => a.MatrixSize == QrCodeMatrixSize);
            // This overwrites q.Data, so callers pass a clone. Substring throws if strIndex plus
            // strLen runs past the data.
            q.Data = q.Data.Substring(strIndex, strLen);
            var qrCodePrefix = new QrCodePrefix(q, arc, number, count);
            // The range was picked by MatrixSize == QrCodeMatrixSize, so size is 2 and the image
            // side is twice the matrix side: 85 gives 170 and 69 gives 138. Matrix sizes above 127
            // would wrap in the byte cast.
            var size = ((QrCodeMatrixSize * 2) / range.MatrixSize);
            var imageSize = (byte)(range.MatrixSize * size);
            if (imageSize > QrCodeMatrixSize * 2)
            {
                imageSize = (byte)(QrCodeMatrixSize * 2);
            }
            return getCodeByteArray(BarcodeFormat.QR_CODE, qrCodePrefix.QrCodeString, imageSize, imageSize,
                                                ImageFormat.Bmp, eclRanges.ErrCorrLevel, out matrixSize);
        }
        
        /// <summary>
        /// Получает рекомендованное кодирование для строки и проверяет, помещается ли закодированная строка в размер форм qr-кодов
        /// </summary>
        /// <param name="qrCodeData">Описатель qr-кода</param>
        /// <param name="encodedData">Строка после кодирования</param>
        /// <param name="arc">Выбранный метод сжатия данных</param>
        /// <returns></returns>
        protected bool checkIsInSize(QrCodeInfo qrCodeData, out string encodedData, out ZipType arc)
        {
            // This works on a clone so the caller's Data is left as is. matrixSizes is null in
            // this class, so the loop throws unless a subclass overrides it.
            var qrd = qrCodeData.Clone();
            arc = getBestArc(qrd.Data, out encodedData);
            qrd.Data = encodedData;
            foreach (var range in _eclRanges)
            {
                if(checkIsInSizeInEcl(qrd, range, matrixSizes))
                {
                    return true;
                }
            }
            return false;
        }

        #region public methods
        /// <summary>
        /// указывыет, помещается ли передставляемая строка в размеры контейнера
        /// </summary>
        /// <param name="qrCodeData">Описатель qr-кода</param>
        /// <returns></returns>
        public virtual bool CheckIsInSize(QrCodeInfo qrCodeData)
        {
            string resStr;
            ZipType arc;
            return checkIsInSize(qrCodeData, out resStr, out arc);
        }

        /// <summary>
        /// Получает описатель страницы qr-кодов при разборе его на исходные строки
        /// </summary>
        /// <param name="datas">QR-коды, которые необходимо обработать</param>
        /// <returns>Класс описателя страницы</returns>
        public virtual QrCodeComplexContainer Parse(params string[] datas)
        {
            // The base page cannot read codes back; pages that can, override this.
            throw new NotSupportedException();
        }
        #endregion
    }
}
