/*
 * Splits one data record across three black-and-white QR images for a first page and reassembles
 * such a page from scanned QR strings. GetQrCodes compresses the data with the shortest encoding
 * from the base class and checks that it fits the 69, 85, 85 layout. It then either writes a
 * reserve code plus one or two 85 codes, or falls back to get3QrCodeNormal. Each chunk carries a
 * prefix with its number and count, and Parse uses these to pick out the reserve code and unzip
 * the rest. GetQrCodes also resets static state on QrCodeInfo and ReserveData before building
 * codes.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using ZXing;
using Encoder.QrEncoder.Encoder;

namespace QRLib
{
    using QRLib.Data;
    using Contracts;

    public class FirstPageQrCodes : BaseQrPage
    {
        /// <summary>
        /// Built once on first access; the order 69, 85, 85 is the order in which the base size
        /// check spends each matrix's capacity.
        /// </summary>
        private int[] _matrixSizes;
        /// <summary>
        /// Размеры матриц. два листа по 85х85, один - 69х69
        /// </summary>
        protected override int[] matrixSizes
        {
            get
            {
                if (_matrixSizes == null)
                {
                    _matrixSizes = new int[] { MATRIX_SIZE_69, MATRIX_SIZE_85, MATRIX_SIZE_85 };
                }
                return _matrixSizes;
            }
        }
        /// <summary>
        /// Конструктор по умолчанию
        /// </summary>
        public FirstPageQrCodes() : base() { }
        /// <summary>
        /// Конструктор с заданным объектом для хранения информации о самой первой странице
        /// </summary>
        /// <param name="reserve"></param>
        public FirstPageQrCodes(ReserveData reserve) : base(reserve) { }
        /// <summary>
        /// Производит операцию получения первой страницы из qr-кодов
        /// </summary>
        /// <param name="qrCodeData">Описатель первого qr-кода страницы</param>
        /// <returns>Массив байт [1]: 85х85 в ш/б формате - первый лист, массив байт [2]: 69х69 в ш/б формате - второй лист, массив байт [3]: 85х85 в ш/б формате - третий лист</returns>
        public IEnumerable<byte[]> GetQrCodes(QrCodeInfo qrCodeData)
        {
            string encodedData;
            ZipType arc;

            byte[] qrCodeImgBytes = null;

            // The check compresses a copy of the data and tries every error-correction level
            // against matrixSizes, so failing here means no level fits.
            if (!checkIsInSize(qrCodeData, out encodedData, out arc))
            {
                throw new InvalidOperationException("Данные превышают размер, допустимый для упаковки в 3 QR-кода");
            }

            // These statics are shared by all instances and are reset on every call, before any
            // prefix or reserve string is built.
            QrCodeInfo.CurrentTimeMark = qrCodeData.TimeMark;
            ReserveData.LastStoredPropertyIndex = -1;
            List<byte[]> imgBytes = new List<byte[]>();

            var codeInfo = qrCodeData.Clone();
            codeInfo.Data = encodedData;

            // The prefix length is measured once, with number and count set to 0, and its length
            // is subtracted from each code's byte capacity when chunks are sized.
            int fakePrefixLength = new QrCodePrefix(codeInfo, arc, 0, 0).ToString().Length;

            // The reserve layout is used only if the compressed data fits in two 85 codes at some
            // error-correction level; otherwise the data is split over all three sheets.
            var eclRange = checkIsInSize(codeInfo, new int[] { MATRIX_SIZE_85, MATRIX_SIZE_85 });
            if (eclRange != null)
            {
                if (this._reserve == null)
                {
                    get3QrCodeNormal(imgBytes, codeInfo, arc, fakePrefixLength);
                }
                else
                {
                    ZipType arcReserve;
                    EclRanges eclRangesReserve;

                    // The reserve code gets number 0 of count 1, which is how Parse tells it apart
                    // from data codes; if GetQrString returns null, the list ends up with only two
                    // images.
                    var reserveQrString = _reserve.GetQrString(codeInfo, BaseQrPage.MATRIX_SIZE_69, out arcReserve, out eclRangesReserve);
                    if (reserveQrString != null)
                    {
                        qrCodeImgBytes = getQrCodeBytes(reserveQrString, arcReserve, 0, 1,
                            eclRangesReserve, MATRIX_SIZE_69, 0, reserveQrString.Data.Length);
                        imgBytes.Add(qrCodeImgBytes);
                    }

                    var range85 = eclRange.RangeList.Single(a => a.MatrixSize == MATRIX_SIZE_85);

                    // If everything fits in one 85 code, that image is added twice, so the page
                    // still has a third sheet.
                    if (range85.BytesTo >= (codeInfo.Data.Length + fakePrefixLength))
                    {
                        qrCodeImgBytes = getQrCodeBytes(codeInfo.Clone(), arc, 1, 1, eclRange, MATRIX_SIZE_85, 0,
                            codeInfo.Data.Length);
                        imgBytes.Add(qrCodeImgBytes);
                        imgBytes.Add(qrCodeImgBytes);
                    }
                    else
                    {
                        int strIndex = 0;
                        // The data is halved with integer division, and the second code takes the
                        // remainder. For a length of 301, the codes get 150 and 151 characters.
                        int strLen = codeInfo.Data.Length / 2;
                        qrCodeImgBytes = getQrCodeBytes(codeInfo.Clone(), arc, 1, 2, eclRange, MATRIX_SIZE_85, strIndex,
                            strLen);
                        imgBytes.Add(qrCodeImgBytes);
                        strIndex += strLen;
                        strLen = codeInfo.Data.Length - strIndex;
                        qrCodeImgBytes = getQrCodeBytes(codeInfo.Clone(), arc, 2, 2, eclRange, MATRIX_SIZE_85, strIndex,
                            strLen);
                        imgBytes.Add(qrCodeImgBytes);
                    }
                }
            }
            else
            {
                get3QrCodeNormal(imgBytes, codeInfo, arc, fakePrefixLength);
            }
            return imgBytes;
        }

        private void get3QrCodeNormal(List<byte[]> lst, QrCodeInfo qrCodeInfo, ZipType arc, int fakePrefixLen)
        {
            byte[] b = null;

            // This picks the first error-correction level, in base-list order, at which the data
            // fits across 69, 85, 85.
            var eclRange = checkIsInSize(qrCodeInfo, new int[] { MATRIX_SIZE_69, MATRIX_SIZE_85, MATRIX_SIZE_85 });
            if (eclRange == null)
            {
                throw new InvalidOperationException("Проверка показала, что данные могут поместиться в 3 qr-кода, но уровень коррекции ошибок получить не удалось.");
            }
            var range69 = eclRange.RangeList.Single(a => a.MatrixSize == MATRIX_SIZE_69);

            var strIndex = 0;
            // The 69 code is filled to capacity first. For example, with BytesTo 500 and a prefix
            // of 20, it takes 480 characters, and 520 remaining are split 260/260 below. If the
            // data is shorter, it all goes here, and the later codes get empty chunks.
            var strLen = range69.BytesTo - fakePrefixLen;
            if (qrCodeInfo.Data.Length < strLen + strIndex)
            {
                strLen = qrCodeInfo.Data.Length;
            }
            b = getQrCodeBytes(qrCodeInfo.Clone(), arc, 1, 3, eclRange, BaseQrPage.MATRIX_SIZE_69, strIndex, strLen);
            lst.Add(b);

            strIndex = strLen;
            // The remainder is halved between the two 85 codes, and the third takes whatever is
            // left after integer division.
            strLen = (qrCodeInfo.Data.Length - strIndex) / 2;
            if (qrCodeInfo.Data.Length < strLen + strIndex)
            {
                strLen = qrCodeInfo.Data.Length;
            }
            b = getQrCodeBytes(qrCodeInfo.Clone(), arc, 2, 3, eclRange, BaseQrPage.MATRIX_SIZE_85, strIndex, strLen);
            lst.Add(b);

            strIndex += strLen;
            strLen = qrCodeInfo.Data.Length - strIndex;
            if (qrCodeInfo.Data.Length < strLen + strIndex)
            {
                strLen = qrCodeInfo.Data.Length;
            }
            b = getQrCodeBytes(qrCodeInfo.Clone(), arc, 3, 3, eclRange, BaseQrPage.MATRIX_SIZE_85, strIndex, strLen);
            lst.Add(b);
        }
        #region public methods
        /// <summary>
        /// Получает описатель страницы qr-кодов при разборе его на исходные строки
        /// </summary>
        /// <param name="datas">QR-коды, которые необходимо обработать</param>
        /// <returns>Класс описателя страницы</returns>
        /// <exception cref="InvalidOperationException">Полученные qr-коды невозможно обработать</exception>
        public override QrCodeComplexContainer Parse(params string[] datas)
        {
            List<QrCodePrefix> lst = new List<QrCodePrefix>();
            foreach (var data in datas)
            {
                // Null or empty strings, such as unread sheets, are skipped rather than parsed.
                if (String.IsNullOrEmpty(data) == false)
                {
                    lst.Add(QrCodePrefix.Parse(data));
                }
            }
            if (lst.Count == 0)
            {
                throw new InvalidOperationException("Не найдены qr-коды, прошедшие разборку");
            }
            // Codes with different prefix versions are rejected, because they cannot belong to one
            // page.
            if (lst.Select(a => a.Version).Distinct().ToList().Count > 1)
            {
                throw new InvalidOperationException("Qr-коды собраны в разных версиях программы");
            }
            var version = lst.Select(a => a.Version).First();
            bool isV1;
            // Version 0.0.0 with revision LAST_BUILD_USING_VERS37 is forced onto the current
            // format. Any other version is treated as the old format when its Build is below
            // VERSION_FIRST_DOT.
            if (version.Major == 0
                    && version.Minor == 0
                    && version.Build == 0
                    && version.Revision == MTConsts.LAST_BUILD_USING_VERS37)
            {
                isV1 = false;
            }
            else
            {
                isV1 = version.Build < MTConsts.VERSION_FIRST_DOT;
            }
            if (isV1)
            {
                QrUtils qrUtils = new QrUtils();
                // The old-format parser receives the raw strings, including any empty ones skipped
                // above.
                return qrUtils.ParseFirstPageQrCodesComplex(datas);
            }
            var complex = new QrCodeComplexContainer();
            {
                // The reserve code is the one numbered 0 of 1. SingleOrDefault throws if more than
                // one such code is present.
                var resData = lst.SingleOrDefault(a => a.Number == 0 && a.Count == 1);
                if (resData != null)
                {
                    complex.ReserveData = ReserveData.Parse(resData);
                    // The reserve code is removed, so that only the numbered data chunks are
                    // unzipped into the QrCodeInfo.
                    var otherList = lst.Except(new[] { resData }).ToArray();
                    complex.QrCodeInfo = QrCodePrefix.UnzipMany(otherList);
                    complex.QrCodePrefixList = otherList.ToList();
                }
                else
                {
                    complex.QrCodeInfo = QrCodePrefix.UnzipMany(lst.ToArray());
                    complex.QrCodePrefixList = lst;
                }
                return complex;
            }
        }
        #endregion
    }
}
