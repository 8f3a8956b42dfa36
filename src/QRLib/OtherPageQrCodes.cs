/*
 * Builds the QR codes for a report page other than the title page and parses scanned codes from
 * such a page back. The XML payload in a QrCodeInfo is compressed and checked against the two page
 * code sizes. If a ReserveData is set, reserve elements are appended to the XML for as long as the
 * enlarged payload still fits with error correction above L. pack2QrCodes then always emits two
 * images: one code repeated twice, or the payload split in half. The chosen reserve index is kept
 * in ReserveData.LastStoredPropertyIndex, which is reset whenever QrCodeInfo.CurrentTimeMark
 * changes. Parse reads the code prefixes, checks that they share one version, and then uses either
 * the older parser or unzips the codes and separates the reserve element.
 */
using Encoder.Extension;
using Encoder.QrEncoder.Encoder;
using Contracts;
using QRLib.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace QRLib
{
    /// <summary>
    /// Qr-коды страницы справки, кроме титульного листа: два кода 85х85
    /// </summary>
    public class OtherPageQrCodes : BaseQrPage
    {
        /// <summary>
        /// Holds the two code sizes. The matrixSizes getter builds it lazily.
        /// </summary>
        private int[] _matrixSizes;

        public OtherPageQrCodes()
        {
        }

        /// <summary>
        /// Размер изображения на странице вывода кода
        /// </summary>
        protected override int[] matrixSizes
        {
            get
            {
                // The array is built on the first read, and every later read returns that same
                // instance. The first entry is the size of the first code and the second entry is
                // the size of the second code.
                if (_matrixSizes == null)
                {
                    _matrixSizes = new int[] { MTConsts.OTHER_PAGE_QR_SIZE_1, MTConsts.OTHER_PAGE_QR_SIZE_2 };
                }
                return _matrixSizes;
            }
        }

        /// <summary>
        /// The reserve object passed here is what the packing methods test as _reserve before
        /// adding reserve elements.
        /// </summary>
        public OtherPageQrCodes(ReserveData reserve) : base(reserve) { }

        /// <summary>
        /// Версия до правки нумерации QR-кодов (чтобы не было наслоения)
        /// </summary>
        /// <param name="qrCodeData"></param>
        /// <returns></returns>
        [Obsolete]
        public IEnumerable<byte[]> GetQrCodesOld(QrCodeInfo qrCodeData)
        {
            List<byte[]> lst = new List<byte[]>();
            byte[] qr;
            string data;
            Contracts.ZipType arc;
            // checkIsInSize returns, through its out parameters, the compressed payload and the
            // chosen archive type. A false result means the payload cannot fit even in two codes.
            if (!checkIsInSize(qrCodeData, out data, out arc))
            {
                throw new InvalidOperationException("Данные превышают размер, допустимый для упаковки в 2 QR-кода");
            }

            // Stays null until a reserve attempt fits. A null value after the loop means the
            // ranges must be computed for the payload that was finally chosen.
            EclRanges eclRanges = null;
            QrCodeInfo newInfo = qrCodeData.Clone();
            newInfo.Data = data;
            Contracts.ZipType? newArc = arc;

            if (_reserve!=null)
            {
                // Tries each priority from 0 to MAX_PRIORITY in turn. Every attempt starts from a
                // fresh clone of the original uncompressed XML, so only the reserve element for
                // priority j is added.
                for (int j = 0; j <= ReserveData.MAX_PRIORITY; j++)
                {
                    QrCodeInfo qrCodeData2 = qrCodeData.Clone();
                    XElement xMain = XElement.Parse(qrCodeData2.Data);
                    bool hasReserveElement = xMain.Element(ReserveData.ROOT_ELEMENT_NAME) != null;
                    XElement rs = _reserve.GetXElement(j);
                    xMain.Add(rs);
                    qrCodeData2.Data = xMain.ToString();

                    // The payload is compressed again after the reserve element is added, and the
                    // compressed text replaces the XML in the clone.
                    arc = getBestArc(qrCodeData2.Data,out data);
                    qrCodeData2.Data = data;

                    eclRanges = checkIsInSize(qrCodeData2, new int[] { MTConsts.OTHER_PAGE_QR_SIZE_1, MTConsts.OTHER_PAGE_QR_SIZE_2 });
                    // Stops at the first priority whose enlarged payload no longer fits both
                    // sizes. newInfo then keeps the last payload that fitted, or the plain
                    // compressed payload if none fitted.
                    if (eclRanges == null)
                        break;

                    // This check is reached only after an attempt has fitted. So input that
                    // already has a reserve element throws only when its enlarged payload still
                    // fits.
                    if(hasReserveElement)
                    {
                        throw new InvalidOperationException(String.Format("В исходном XML уже существует элемент <{0}></{0}>. Повторное добавление этого элемента невозможно.", ReserveData.ROOT_ELEMENT_NAME));
                    }
                    newInfo = qrCodeData2;
                    newArc = arc;
                }
            }
            // Covers the case where the loop ended by break or never ran. The ranges are then
            // recomputed for newInfo.
            if (eclRanges == null)
                eclRanges = checkIsInSize(newInfo, new int[] { MTConsts.OTHER_PAGE_QR_SIZE_1, MTConsts.OTHER_PAGE_QR_SIZE_2 });
            if(eclRanges == null)
            {
                throw new InvalidOperationException("Не удалось определить коррекцию ошибок для упаковки данных");
            }
            if (newArc.HasValue)
            {
                arc = newArc.Value;
            }
            // If the whole payload fits the first size, the same byte array is added twice, so the
            // list always holds two entries.
            var eclRanges_1qr = checkIsInSize(newInfo, new int[] { MTConsts.OTHER_PAGE_QR_SIZE_1 });
            if (eclRanges_1qr != null)
            {
                qr = getQrCodeBytes(newInfo.Clone(), arc, 1, 1, eclRanges_1qr, MTConsts.OTHER_PAGE_QR_SIZE_1, 0, newInfo.Data.Length);
                lst.Add(qr);
                lst.Add(qr);
            }
            else
            {
                // The first part is the integer half of the length and the second part takes the
                // rest. For example, length 101 gives parts 0–49 (50 chars) and 50–100 (51 chars),
                // numbered 1 of 2 and 2 of 2.
                int startPosition = 0;
                int partLength = newInfo.Data.Length / 2;
                qr = getQrCodeBytes(newInfo.Clone(), arc, 1, 2, eclRanges, MTConsts.OTHER_PAGE_QR_SIZE_1, startPosition, partLength);
                lst.Add(qr);

                startPosition += partLength;
                partLength = newInfo.Data.Length - startPosition;
                qr = getQrCodeBytes(newInfo.Clone(), arc, 2, 2, eclRanges, MTConsts.OTHER_PAGE_QR_SIZE_2, startPosition, partLength);
                lst.Add(qr);
            }
            return lst;
        }

        /// <summary>
        /// Public entry point. It delegates to getQrCodesV3, which tries a single code before it
        /// tries two.
        /// </summary>
        public IEnumerable<byte[]> GetQrCodes(QrCodeInfo qrCodeData)
        {
            return this.getQrCodesV3(qrCodeData);
        }

        /// <summary>
        /// Версия до перехода на reserveIndexList вместо RecordIndex (минус сначала пытаемся сжать методом 1 строки, потом - methodOneString=false, и только потом увеличиваем коррекцию ошибок кьюара)
        /// </summary>
        /// <param name="qrCodeData"></param>
        /// <returns></returns>
        [Obsolete]
        private IEnumerable<byte[]> getQrCodesV2(QrCodeInfo qrCodeData)
        {
            List<byte[]> lst = new List<byte[]>();
            string data;
            Contracts.ZipType arc;
            bool needReserve = false;
            if (!checkIsInSize(qrCodeData, out data, out arc))
            {
                throw new InvalidOperationException("Данные превышают размер, допустимый для упаковки в 2 QR-кода");
            }

            // Both values are static. A new time mark restarts the reserve rotation so that the
            // next index tried is 0.
            if (QrCodeInfo.CurrentTimeMark != qrCodeData.TimeMark)
            {
                QrCodeInfo.CurrentTimeMark = qrCodeData.TimeMark;
                //[!!!] Метку времени не делаем общей для всех qr-кодов, которые выгружаются в различные ответы от сервиса, 
                //т.к. для этого в сервисе появится static-переменная QrCodeInfo.CurrentTimeMark, что приведет к ошибкам при одновременном выполнении нескольких запросов.
                ReserveData.LastStoredPropertyIndex = -1;
            }

            QrCodeInfo newInfo = qrCodeData.Clone();
            newInfo.Data = data;
            Contracts.ZipType newArc = arc;
            EclRanges eclRanges = checkIsInSize(newInfo, new int[] { MTConsts.OTHER_PAGE_QR_SIZE_1, MTConsts.OTHER_PAGE_QR_SIZE_2 });
            // Excluding L means a reserve candidate is accepted only while an error correction
            // level above the minimum still fits.
            ErrorCorrectionLevelExternal[] exceptEcl = new ErrorCorrectionLevelExternal[] { ErrorCorrectionLevelExternal.L };
            // Reserve elements are tried only when a reserve exists and the plain payload is not
            // already at level L.
            if (_reserve != null && eclRanges.ErrCorrLevel!=ErrorCorrectionLevelExternal.L)
            {
                List<int> triedIndices = new List<int>();

                bool tryMore = true;
                while (tryMore)
                {
                    QrCodeInfo qrCodeData2 = qrCodeData.Clone();
                    XElement xMain = XElement.Parse(qrCodeData2.Data);
                    if (xMain.Element(ReserveData.ROOT_ELEMENT_NAME) != null)
                    {
                        throw new InvalidOperationException(String.Format("В исходном XML уже существует элемент <{0}></{0}>. Повторное добавление этого элемента невозможно.", ReserveData.ROOT_ELEMENT_NAME));
                    }

                    // The next index follows the last stored one and wraps to 0 past MAX_PRIORITY.
                    // For example, with MAX_PRIORITY 2 and last index 1, the tries are 2, then 0,
                    // then 1. The next 2 is already in triedIndices, so the loop ends.
                    int tryIndex = ReserveData.LastStoredPropertyIndex + 1;
                    if (tryIndex > ReserveData.MAX_PRIORITY) tryIndex = 0;
                    if (!triedIndices.Contains(tryIndex))
                    {
                        triedIndices.Add(tryIndex);
                    }
                    else
                    {
                        tryMore = false;
                    }

                    if (tryMore)
                    {
                        // All indices collected so far are passed. Each attempt therefore carries
                        // the reserve nodes accepted earlier plus the new index.
                        XElement rs = _reserve.GetXElementWithFixedNodes(triedIndices.ToArray());
                        xMain.Add(rs);
                        qrCodeData2.Data = xMain.ToString();

                        arc = getBestArc(qrCodeData2.Data, out data);
                        qrCodeData2.Data = data;

                        EclRanges eclRanges2 = checkIsInSize(qrCodeData2, new int[] { MTConsts.OTHER_PAGE_QR_SIZE_1, MTConsts.OTHER_PAGE_QR_SIZE_2 }, exceptEcl);
                        
                        if (eclRanges2 != null)
                        {
                            // Records that at least one reserve candidate fitted. The rotation
                            // index advances only here, so a later call continues after the last
                            // accepted index.
                            needReserve = true;
                            eclRanges = eclRanges2;
                            newArc = arc;
                            ReserveData.LastStoredPropertyIndex = tryIndex;
                            newInfo = qrCodeData2;
                        }
                        else
                        {
                            tryMore = false;
                        }
                    }
                }

                arc = newArc;
                // Without an accepted reserve, the L level is allowed again for the single-code
                // check in pack2QrCodes.
                if (!needReserve)
                {
                    exceptEcl = null;
                }
                pack2QrCodes(newInfo,lst,arc,eclRanges,exceptEcl);
            }
            else
            {
                pack2QrCodes(newInfo, lst, arc, eclRanges);
            }

            return lst;
        }

        /// <summary>
        /// Tries to fit everything into one code of the first size first, and falls back to two
        /// codes otherwise. In either case, reserve elements are added with the same rotation rules
        /// as getQrCodesV2.
        /// </summary>
        private IEnumerable<byte[]> getQrCodesV3(QrCodeInfo qrCodeData)
        {
            List<byte[]> lst = new List<byte[]>();
            string data;
            Contracts.ZipType arc;
            
            // Rejects the input early when even two codes cannot hold the compressed payload. The
            // branch at the end repeats this failure if the two-size check later also returns
            // null.
            if (!checkIsInSize(qrCodeData, out data, out arc))
            {
                throw new InvalidOperationException("Данные превышают размер, допустимый для упаковки в 2 QR-кода");
            }

            // Resets the shared rotation for a new time mark, so that codes of one batch rotate
            // through the reserve indices from 0.
            if (QrCodeInfo.CurrentTimeMark != qrCodeData.TimeMark)
            {
                QrCodeInfo.CurrentTimeMark = qrCodeData.TimeMark;

                //Метку времени не делаем общей для всех qr-кодов, которые выгружаются в различные ответы от сервиса, 
                //т.к. для этого в сервисе появится static-переменная QrCodeInfo.CurrentTimeMark, 
                //что приведет к ошибкам при одновременном выполнении нескольких запросов.
                ReserveData.LastStoredPropertyIndex = -1;
            }

            // Holds the compressed payload. It is replaced by each reserve candidate that is
            // accepted, and whatever it holds when the loop ends is packed.
            QrCodeInfo qrCode_withArc = qrCodeData.Clone();
            qrCode_withArc.Data = data;
            EclRanges eclRanges = null;
            // L is excluded from reserve candidates, so adding reserve data never lowers the error
            // correction to the minimum.
            ErrorCorrectionLevelExternal[] exceptEcl = new ErrorCorrectionLevelExternal[] { ErrorCorrectionLevelExternal.L };

            //Попытаемся разместить данные кода в сжатом виде в один Qr-код
            eclRanges = checkIsInSize(qrCode_withArc, new int[] { MTConsts.OTHER_PAGE_QR_SIZE_1 });

            // Non-null means the plain compressed payload fits one code of the first size. That
            // size is also the target that reserve candidates must fit.
            if (eclRanges != null)
            {
                if (_reserve != null)
                {
                    if (eclRanges.ErrCorrLevel == ErrorCorrectionLevelExternal.L)
                    {
                        //Коррекция ошибок является минимально возможной, raserve-ины добавлять нельзя

                        pack2QrCodes(qrCode_withArc, lst, arc, eclRanges);
                    }
                    else
                    {
                        // The loop ends when an index would repeat, when a candidate no longer
                        // fits, or when the fitting level drops to L. The last accepted candidate
                        // stays in qrCode_withArc.
                        bool tryMore = true;
                        List<int> triedIndices = new List<int>();

                        while (tryMore)
                        {
                            // Each attempt re-parses the original uncompressed XML instead of the
                            // previous candidate. The candidate is rebuilt from all accumulated
                            // indices, not layered on earlier output.
                            QrCodeInfo qrCodeData2 = qrCodeData.Clone();
                            XElement xMain = XElement.Parse(qrCodeData2.Data);
                            // Input that already contains the reserve root element is rejected,
                            // because another element with that name would be appended.
                            if (xMain.Element(ReserveData.ROOT_ELEMENT_NAME) != null)
                            {
                                throw new InvalidOperationException(String.Format("В исходном XML уже существует элемент <{0}></{0}>. Повторное добавление этого элемента невозможно.", ReserveData.ROOT_ELEMENT_NAME));
                            }

                            int tryIndex = ReserveData.LastStoredPropertyIndex + 1;
                            if (tryIndex > ReserveData.MAX_PRIORITY) tryIndex = 0;
                            if (!triedIndices.Contains(tryIndex))
                            {
                                triedIndices.Add(tryIndex);
                            }
                            else
                            {
                                tryMore = false;
                            }

                            if (tryMore)
                            {
                                XElement rs = _reserve.GetXElementWithFixedNodes(triedIndices.ToArray());
                                xMain.Add(rs);
                                qrCodeData2.Data = xMain.ToString();

                                // Each candidate gets its own archive type from getBestArc. arc is
                                // overwritten only when the candidate is accepted, so a rejected
                                // candidate leaves the earlier choice unchanged.
                                Contracts.ZipType arc2 = getBestArc(qrCodeData2.Data, out data);
                                qrCodeData2.Data = data;

                                EclRanges eclRanges2 = checkIsInSize(qrCodeData2, new int[] { MTConsts.OTHER_PAGE_QR_SIZE_1 }, exceptEcl);

                                if (eclRanges2 != null)
                                {
                                    // Accepts a candidate only when its level is above L.
                                    // Otherwise the previously accepted payload and ranges are
                                    // kept.
                                    if (eclRanges2.ErrCorrLevel != ErrorCorrectionLevelExternal.L)
                                    {
                                        eclRanges = eclRanges2;
                                        arc = arc2;
                                        // Storing the index makes the next attempt, and the next
                                        // call with the same time mark, continue from the
                                        // following index.
                                        ReserveData.LastStoredPropertyIndex = tryIndex;
                                        qrCode_withArc = qrCodeData2;
                                    }
                                    else
                                    {
                                        tryMore = false;
                                    }
                                }
                                else
                                {
                                    tryMore = false;
                                }
                            }
                        }

                        pack2QrCodes(qrCode_withArc, lst, arc, eclRanges);
                    }
                }
                else
                {
                    pack2QrCodes(qrCode_withArc, lst, arc, eclRanges);
                }
            }
            else
            {
                // Two-code branch. It follows the same steps as the one-code branch, but
                // candidates must fit both sizes, so a larger payload can carry reserve nodes.
                eclRanges = checkIsInSize(qrCode_withArc, new int[] { MTConsts.OTHER_PAGE_QR_SIZE_1, MTConsts.OTHER_PAGE_QR_SIZE_2 });
                if (eclRanges != null)
                {
                    if (_reserve != null)
                    {
                        if (eclRanges.ErrCorrLevel == ErrorCorrectionLevelExternal.L)
                        {
                            pack2QrCodes(qrCode_withArc, lst, arc, eclRanges);
                        }
                        else
                        {
                            bool tryMore = true;
                            List<int> triedIndices = new List<int>();

                            while (tryMore)
                            {
                                QrCodeInfo qrCodeData2 = qrCodeData.Clone();
                                XElement xMain = XElement.Parse(qrCodeData2.Data);
                                if (xMain.Element(ReserveData.ROOT_ELEMENT_NAME) != null)
                                {
                                    throw new InvalidOperationException(String.Format("В исходном XML уже существует элемент <{0}></{0}>. Повторное добавление этого элемента невозможно.", ReserveData.ROOT_ELEMENT_NAME));
                                }

                                int tryIndex = ReserveData.LastStoredPropertyIndex + 1;
                                if (tryIndex > ReserveData.MAX_PRIORITY) tryIndex = 0;
                                if (!triedIndices.Contains(tryIndex))
                                {
                                    triedIndices.Add(tryIndex);
                                }
                                else
                                {
                                    tryMore = false;
                                }

                                if (tryMore)
                                {
                                    XElement rs = _reserve.GetXElementWithFixedNodes(triedIndices.ToArray());
                                    xMain.Add(rs);
                                    qrCodeData2.Data = xMain.ToString();

                                    Contracts.ZipType arc2 = getBestArc(qrCodeData2.Data, out data);
                                    qrCodeData2.Data = data;

                                    EclRanges eclRanges2 = checkIsInSize(qrCodeData2, new int[] { MTConsts.OTHER_PAGE_QR_SIZE_1, MTConsts.OTHER_PAGE_QR_SIZE_2 }, exceptEcl);

                                    if (eclRanges2 != null)
                                    {
                                        if (eclRanges2.ErrCorrLevel != ErrorCorrectionLevelExternal.L)
                                        {
                                            eclRanges = eclRanges2;
                                            arc = arc2;
                                            ReserveData.LastStoredPropertyIndex = tryIndex;
                                            qrCode_withArc = qrCodeData2;
                                        }
                                        else
                                        {
                                            tryMore = false;
                                        }
                                    }
                                    else
                                    {
                                        tryMore = false;
                                    }
                                }
                            }

                            pack2QrCodes(qrCode_withArc, lst, arc, eclRanges);
                        }
                    }
                    else
                    {
                        pack2QrCodes(qrCode_withArc, lst, arc, eclRanges);
                    }
                }
                else
                {
                    // Reached when the compressed payload fits neither one code nor two.
                    throw new InvalidOperationException("Данные превышают размер, допустимый для упаковки в 2 QR-кода");
                }
            }

            return lst;
        }

        /// <summary>
        /// Always adds exactly two byte arrays to lst: either one code repeated twice or two
        /// halves. eclRanges must be ranges computed for both sizes, because they are used for the
        /// split.
        /// </summary>
        private void pack2QrCodes(QrCodeInfo qrCodeCompleted, List<byte[]> lst, ZipType arc, EclRanges eclRanges, ErrorCorrectionLevelExternal[] exceptEcl = null)
        {
            byte[] qr;
            // exceptEcl is forwarded, so when it excludes L, a single code is chosen only at a
            // level above L.
            EclRanges eclRanges_1qr = checkIsInSize(qrCodeCompleted, new int[] { MTConsts.OTHER_PAGE_QR_SIZE_1},exceptEcl);
            if (eclRanges_1qr != null)
            {
                // Numbered 1 of 1 and covering the whole string from position 0. The same array
                // instance goes into both list slots.
                qr = getQrCodeBytes(qrCodeCompleted.Clone(), arc, 1, 1, eclRanges_1qr, MTConsts.OTHER_PAGE_QR_SIZE_1, 0, qrCodeCompleted.Data.Length);
                lst.Add(qr);
                lst.Add(qr);
            }
            else
            {
                int startPosition = 0;
                int partLength = qrCodeCompleted.Data.Length / 2;
                // The split uses the two-size ranges from the caller, not the single-code result,
                // which is null in this branch.
                qr = getQrCodeBytes(qrCodeCompleted.Clone(), arc, 1, 2, eclRanges, MTConsts.OTHER_PAGE_QR_SIZE_1, startPosition, partLength);
                lst.Add(qr);

                startPosition += partLength;
                // The second part takes everything after the first half, so an odd length puts the
                // extra character into the second code.
                partLength = qrCodeCompleted.Data.Length - startPosition;
                qr = getQrCodeBytes(qrCodeCompleted.Clone(), arc, 2, 2, eclRanges, MTConsts.OTHER_PAGE_QR_SIZE_2, startPosition, partLength);
                lst.Add(qr);
            }
        }

        /// <summary>
        /// Разобрать коды страницы, введенные устройством
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        public override QrCodeComplexContainer Parse(params string[] datas)
        {
            // The prefix list is filled only from non-empty inputs. The older parser below,
            // however, receives the raw inputs.
            QrCodeComplexContainer container = new QrCodeComplexContainer();
            container.QrCodePrefixList = new List<QrCodePrefix>();
            foreach (string data in datas)
            {
                // Null or empty strings are skipped, so a call with one scanned code and one empty
                // string still parses.
                if (!String.IsNullOrEmpty(data))
                {
                    container.QrCodePrefixList.Add(QrCodePrefix.Parse(data));
                }
            }

            // Throws when every input was empty, so the version checks below always have at least
            // one prefix.
            if (container.QrCodePrefixList.Count == 0)
                throw new InvalidOperationException("Не найдены qr-коды, прошедшие разборку");
            
            // All codes must carry the same version, because the version alone decides which
            // parsing path is used.
            bool qrVersionsIsDiff = container.QrCodePrefixList.Select(a => a.Version).Distinct().ToList().Count > 1;
            if (qrVersionsIsDiff)
                throw new InvalidOperationException("Qr-коды собраны в разных версиях программы");
            
            Version curVer = container.QrCodePrefixList.Select(a => a.Version).First();
            bool useOldParsing;
            // A version of 0.0.0 with Revision equal to LAST_BUILD_USING_VERS37 is treated as new.
            // Otherwise, a Build below VERSION_FIRST_DOT selects the older parser.
            if (curVer.Major==0 && curVer.Minor==0 && curVer.Build == 0 && curVer.Revision == MTConsts.LAST_BUILD_USING_VERS37)
                useOldParsing = false;
            else if (curVer.Build < MTConsts.VERSION_FIRST_DOT)
                useOldParsing = true;
            else
                useOldParsing = false;

            if (useOldParsing)
            {
                // The older parser takes the first two raw inputs by position, including empty
                // ones. A missing position is passed as null.
                QrUtils qrUtils = new QrUtils();
                string sourceData1 = null;
                string sourceData2 = null;
                if (datas.Length>0)
                {
                    sourceData1 = datas[0];
                }
                if (datas.Length>1)
                {
                    sourceData2 = datas[1];
                }
                return qrUtils.ParseLowerQrCodesComplex(sourceData1,sourceData2);
            }
            else
            {
                // The prefixes are joined and unzipped into one QrCodeInfo whose Data is XML.
                QrCodeInfo newQrInfo = QrCodePrefix.UnzipMany(container.QrCodePrefixList.ToArray());
                XElement xNewQr = XElement.Parse(newQrInfo.Data);
                XElement rNewQr = xNewQr.Element(ReserveData.ROOT_ELEMENT_NAME);
                // If present, the reserve element moves into container.ReserveData and is removed
                // from the XML. QrCodeInfo.Data then no longer contains the appended reserve
                // nodes.
                if (rNewQr!=null)
                {
                    container.ReserveData = new ReserveData(rNewQr);

                    rNewQr.Remove();
                    newQrInfo.Data = xNewQr.ToStringWithReplace();
                    container.QrCodeInfo = newQrInfo;
                }
                else
                {
                    container.QrCodeInfo = newQrInfo;
                }
                return container;
            }
        }
    }
}
