/*
 * Holds a declaration's reserve fields as short-keyed strings in ItemsCollection, exposes them as
 * typed properties that raise change notifications, and packs as many of them as fit into one QR
 * code. Dates are written with DATETIME_FORMAT and read back with DateTime.Parse; enum values are
 * stored by name. The _priority table gives each key a rank from 0 to 20, and GetXElement emits
 * every non-null key up to a given rank in that order. GetQrString tries each error-correction
 * range, and for each one grows the payload rank by rank until the prefixed string no longer fits
 * the matrix. Parse rebuilds an instance from a prefixed, compressed code.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Xml.Linq;
using Encoder;

namespace QRLib.Data
{
    /// <summary>
    ///     Резервные даные для аварийного отчуждения
    /// </summary>
    public class ReserveData : BaseQrPage
    {
        /// <summary>
        ///     Имя корневого элемента
        /// </summary>
        public const string ROOT_ELEMENT_NAME = "r";

        /// <summary>
        /// Допустимый формат даты
        /// </summary>
        public const string DATETIME_FORMAT = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Максимально допустимый приоритет
        /// </summary>
        public const int MAX_PRIORITY = 20;

        #region Наименования полей

        /// <summary>
        /// Вид документа
        /// </summary>
        public const string SPECIFIC_TYPE = "st";

        /// <summary>
        /// Фамилия имя отчество
        /// </summary>
        public const string FIO = "fio";

        /// <summary>
        /// Дата рождения
        /// </summary>
        public const string BIRDTHAY = "b";

        /// <summary>
        /// Паспортные данные
        /// </summary>
        public const string PASSPORT_DATA = "pd";

        /// <summary>
        /// Дата выдачи паспорта
        /// </summary>
        public const string PASSPORT_ISSUE_DATE = "pid";

        /// <summary>
        /// Начало отчетного периода
        /// </summary>
        public const string ACCOUNTING_PERIOD_START = "aps";

        /// <summary>
        /// На дату
        /// </summary>
        public const string ACCOUNTING_DATE = "ad";

        /// <summary>
        /// Только о расходах...
        /// </summary>
        public const string COST_TYPE = "ct";

        /// <summary>
        /// ФИО члена семьи
        /// </summary>
        public const string FAMILY_MEMBER_FIO = "fmf";

        /// <summary>
        /// Рождение члена семьи
        /// </summary>
        public const string FAMILY_MEMBER_BIRTHDAY = "fmb";

        /// <summary>
        /// Адрес заявителя
        /// </summary>
        public const string ADDRESS = "a";
        
        /// <summary>
        /// Наименование организации
        /// </summary>
        public const string ORGANIZATION_NAME = "on";

        /// <summary>
        /// Должность заявителя
        /// </summary>
        public const string ORGANIZATION_POST = "op";

        /// <summary>
        /// Дата подписания
        /// </summary>
        public const string DOC_SUBSCRIPTION_DATE = "ds";

        /// <summary>
        /// Количество страниц документа
        /// </summary>
        public const string DOC_PAGE_COUNT = "cnt";

        /// <summary>
        /// Цель предоставления документа
        /// </summary>
        public const string DOC_DESTINATION = "to";

        /// <summary>
        /// Причина представления справки
        /// </summary>
        public const string REASON_SEND_SPRAVKA = "rs";

        /// <summary>
        /// Пол заявителя
        /// </summary>
        public const string SEX = "dx";

        /// <summary>
        /// Пол члена семьи
        /// </summary>
        public const string FAMILY_MEMBER_SEX = "fx";

        /// <summary>
        /// СНИЛС заявителя 
        /// </summary>
        public const string SNILS = "dl";

        /// <summary>
        /// СНИЛС члена семьи
        /// </summary>
        public const string FAMILY_MEMBER_SNILS = "fl";
        #endregion
        /// <summary>
        /// One static lock object, so Parse calls from all threads run one at a time.
        /// </summary>
        private static object __parseLocker = new object();

        static ReserveData()
        {
            // The shared index starts at -1 before anything assigns it.
            LastStoredPropertyIndex = -1;
        }

        /// <summary>
        ///     Коллекция элементов
        /// </summary>
        public NameValueCollection ItemsCollection = new NameValueCollection();

        #region Информация о формировании документа
        /// <summary>
        ///     Вид документа
        /// </summary>
        public DocSpecificEnumType? SpecificType
        {
            get
            {
                var value = getValue(SPECIFIC_TYPE);
                // A missing key or stored null gives null; Enum.Parse accepts the member name
                // written by the setter or a numeric string, and throws on anything else.
                return value != null ? (DocSpecificEnumType?)Enum.Parse(typeof(DocSpecificEnumType), value) : null;
            }
            set
            {
                // Assigning null keeps the key with a null value, which getValue then reports as
                // null.
                ItemsCollection[SPECIFIC_TYPE] = value != null ? value.ToString() : null;
                RaisePropertyChanged("SpecificType");
            }
        }

        /// <summary>
        ///     Фамилия, Имя, Отчество
        /// </summary>
        public string Fio
        {
            get { return getValue(FIO); }
            set
            {
                ItemsCollection[FIO] = value;
                RaisePropertyChanged("Fio");
            }
        }

        /// <summary>
        ///     Дата рождения
        /// </summary>
        public DateTime? Birthday
        {
            get { return getDateValue(BIRDTHAY); }
            set
            {
                setDateValue(value, BIRDTHAY);
                RaisePropertyChanged("Birthday");
            }
        }

        /// <summary>
        ///     Паспортные данные
        /// </summary>
        public string PassportData
        {
            get { return getValue(PASSPORT_DATA); }
            set
            {
                ItemsCollection[PASSPORT_DATA] = value;
                RaisePropertyChanged("PassportData");
            }
        }

        /// <summary>
        /// Дата выдачи паспорта
        /// </summary>
        public DateTime? PassportIssueDate
        {
            get { return getDateValue(PASSPORT_ISSUE_DATE); }
            set
            {
                setDateValue(value, PASSPORT_ISSUE_DATE);
                RaisePropertyChanged("PassportIssueDate");
            }
        }

        /// <summary>
        ///     Начало отчетного периода
        /// </summary>
        public DateTime? AccountingPeriodStart
        {
            get { return getDateValue(ACCOUNTING_PERIOD_START); }
            set
            {
                setDateValue(value, ACCOUNTING_PERIOD_START);
                RaisePropertyChanged("AccountingPeriodStart");
            }
        }

        /// <summary>
        ///     Дата учета
        /// </summary>
        public DateTime? AccountingDate
        {
            get { return getDateValue(ACCOUNTING_DATE); }
            set
            {
                setDateValue(value, ACCOUNTING_DATE);
                RaisePropertyChanged("AccountingDate");
            }
        }

        /// <summary>
        /// Расходы есть/нет
        /// </summary>
        public CostEnumType? CostType
        {
            get
            {
                var value = getValue(COST_TYPE);
                return value != null ? (CostEnumType?)Enum.Parse(typeof(CostEnumType), value) : null;
            }
            set
            {
                ItemsCollection[COST_TYPE] = value != null ? value.ToString() : null;
                RaisePropertyChanged("CostType");
            }
        }

        /// <summary>
        /// ФИО члена семьи
        /// </summary>
        public string FamilyMemberFio
        {
            get { return getValue(FAMILY_MEMBER_FIO) ; }
            set
            {
                ItemsCollection[FAMILY_MEMBER_FIO] = value;
                RaisePropertyChanged("FamilyMemberFio");
            }
        }

        /// <summary>
        /// Рождение члена семьи
        /// </summary>
        public DateTime? FamilyMemberBirthday
        {
            get { return getDateValue(FAMILY_MEMBER_BIRTHDAY); }
            set
            {
                setDateValue(value, FAMILY_MEMBER_BIRTHDAY);
                RaisePropertyChanged("FamilyMemberBirthday");
            }
        }

        /// <summary>
        /// Адрес заявителя
        /// </summary>
        public string Address
        {
            get { return getValue(ADDRESS) ; }
            set
            {
                ItemsCollection[ADDRESS] = value;
                RaisePropertyChanged("Address");
            }
        }

        /// <summary>
        /// Наименование организации
        /// </summary>
        public string OrganizationName
        {
            get { return getValue(ORGANIZATION_NAME) ; }
            set
            {
                ItemsCollection[ORGANIZATION_NAME] = value;
                RaisePropertyChanged("OrganizationName");
            }
        }

        /// <summary>
        /// Должность заявителя
        /// </summary>
        public string OrganizationPost
        {
            get { return getValue(ORGANIZATION_POST) ; }
            set
            {
                ItemsCollection[ORGANIZATION_POST] = value;
                RaisePropertyChanged("OrganizationPost");
            }
        }

        /// <summary>
        /// Дата подписания
        /// </summary>
        public DateTime DocSubscriptionDate
        {
            get
            {
                var val = getValue(DOC_SUBSCRIPTION_DATE);
                return string.IsNullOrEmpty(val) ? DateTime.MinValue : DateTime.Parse(val);
            }
            set
            {
                // Only the date is kept, with a four-digit year and zero-padded month and day; the
                // time of day is dropped, unlike setDateValue. A missing or empty value reads back
                // as DateTime.MinValue.
                ItemsCollection[DOC_SUBSCRIPTION_DATE] = string.Format("{0:D4}-{1:D2}-{2:D2}", value.Year, value.Month, value.Day);
                RaisePropertyChanged("DocSubscriptionDate");
            }
        }

        /// <summary>
        /// Количество страниц документа
        /// </summary>
        public int DocPageCount
        {
            // A missing or empty count reads as 0; non-numeric text makes int.Parse throw.
            get { return string.IsNullOrEmpty(getValue(DOC_PAGE_COUNT)) ? 0 : int.Parse(getValue(DOC_PAGE_COUNT)); }
            set
            {
                
                ItemsCollection[DOC_PAGE_COUNT] = value.ToString();
                RaisePropertyChanged("DocPageCount");
            }
        }

        /// <summary>
        /// Цель предоставления документа
        /// </summary>
        public string DocDestination
        {
            get { return getValue(DOC_DESTINATION) ; }
            set
            {
                ItemsCollection[DOC_DESTINATION] = value;
                RaisePropertyChanged("DocDestination");
            }
        }

        /// <summary>
        /// Причина представления справки
        /// </summary>
        public string ReasonSendSparavka
        {
            get { return getValue(REASON_SEND_SPRAVKA); }
            set
            {
                ItemsCollection[REASON_SEND_SPRAVKA] = value;
                RaisePropertyChanged("ReasonSendSparavka");
            }
        }

        /// <summary>
        /// Пол заявителя
        /// </summary>
        public string Sex
        {
            get { return getValue(SEX); }
            set
            {
                ItemsCollection[SEX] = value;
                RaisePropertyChanged("Sex");
            }
        }

        /// <summary>
        /// Пол члена семьи
        /// </summary>
        public string FamilyMemberSex
        {
            get { return getValue(FAMILY_MEMBER_SEX); }
            set
            {
                ItemsCollection[FAMILY_MEMBER_SEX] = value;
                RaisePropertyChanged("FamilyMemberSex");
            }
        }


        /// <summary>
        /// СНИЛС заявителя
        /// </summary>
        public string Snils
        {
            get { return getValue(SNILS); }
            set
            {
                ItemsCollection[SNILS] = value;
                RaisePropertyChanged("Snils");
            }
        }

        /// <summary>
        /// СНИЛС члена семьи
        /// </summary>
        public string FamilyMemberSnils
        {
            get { return getValue(FAMILY_MEMBER_SNILS); }
            set
            {
                ItemsCollection[FAMILY_MEMBER_SNILS] = value;
                RaisePropertyChanged("FamilyMemberSnils");
            }
        }
        #endregion

        /// <summary>
        /// Looks the name up in AllKeys first, so a missing key gives null; Contains here uses
        /// case-sensitive string equality.
        /// </summary>
        private string getValue(string name)
        {
            return ItemsCollection.AllKeys.Contains(name) ? ItemsCollection[name] : null;
        }

        private DateTime? getDateValue(string name)
        {
            var val = getValue(name);
            // Only a missing or null entry gives null; any other text goes to DateTime.Parse and
            // throws if it is not a date.
            return val != null ? DateTime.Parse(val) : (DateTime?)null;
        }

        private void setDateValue(DateTime? v, string name)
        {
            // Stores null for null; otherwise writes the date and time to the second, so fractions
            // of a second are lost.
            ItemsCollection[name] = v != null ? v.Value.ToString(DATETIME_FORMAT) : null;
        }

        /// <summary>
        ///     Порядок заполнения данных
        /// </summary>
        private Dictionary<string,int> _priority = new Dictionary<string, int>()
        {
            {SPECIFIC_TYPE,0},
            {FIO,1}, 
            {BIRDTHAY,2}, 
            {PASSPORT_DATA,3}, 
            {PASSPORT_ISSUE_DATE,4}, 
            {ACCOUNTING_PERIOD_START,5}, 
            {ACCOUNTING_DATE,6}, 
            {COST_TYPE,7}, 
            {FAMILY_MEMBER_FIO,8}, 
            {FAMILY_MEMBER_BIRTHDAY,9}, 
            {ADDRESS,10}, 
            {ORGANIZATION_NAME,11}, 
            {ORGANIZATION_POST,12}, 
            {DOC_SUBSCRIPTION_DATE,13}, 
            {DOC_PAGE_COUNT,14}, 
            {DOC_DESTINATION,15}, 
            {REASON_SEND_SPRAVKA,16}, 
            {SEX,17}, 
            {FAMILY_MEMBER_SEX,18}, 
            {SNILS,19}, 
            {FAMILY_MEMBER_SNILS,20}
        };

        /// <summary>
        /// Starts with an empty collection; every property reads as null, or as 0 or MinValue for
        /// the two non-nullable ones.
        /// </summary>
        public ReserveData()
        {

        }

        internal ReserveData(XElement element)
        {
            // Each child element becomes one entry keyed by its name; a repeated name keeps the
            // last value, and names outside _priority are stored but never emitted by GetXElement.
            foreach (var xElement in element.Elements())
            {
                ItemsCollection[xElement.Name.ToString()] = xElement.Value;
            }
            // Bindings are told that every property may have changed, since the constructor fills
            // the collection directly.
            raisePropertyChangedAll();
        }

        /// <summary>
        /// The names raised here must match the property names exactly for bindings to refresh.
        /// </summary>
        private void raisePropertyChangedAll()
        {
            RaisePropertyChanged("SpecificType");
            RaisePropertyChanged("Fio");
            RaisePropertyChanged("Birthday");
            RaisePropertyChanged("PassportData");
            RaisePropertyChanged("PassportIssueDate");
            RaisePropertyChanged("AccountingPeriodStart");
            RaisePropertyChanged("AccountingDate");
            RaisePropertyChanged("CostType");
            RaisePropertyChanged("FamilyMemberFio");
            RaisePropertyChanged("FamilyMemberBirthday");
            RaisePropertyChanged("Address");
            RaisePropertyChanged("OrganizationName");
            RaisePropertyChanged("OrganizationPost");
            RaisePropertyChanged("DocSubscriptionDate");
            RaisePropertyChanged("DocPageCount");
            RaisePropertyChanged("DocDestination");
            RaisePropertyChanged("ReasonSendSparavka");
            RaisePropertyChanged("Sex");
            RaisePropertyChanged("FamilyMemberSex");
            RaisePropertyChanged("Snils");
            RaisePropertyChanged("FamilyMemberSnils");
        }


        /// <summary>
        /// Returns the largest payload that still fits, trying ranges in their stored order.
        /// Example: with ranges A, B and C after None is removed, if A and B each yield a code and
        /// C yields null, the result, arc and ranges all come from B. If the first range already
        /// yields null, the result is null, ranges is the first stored range and arc is GZip.
        /// </summary>
        public QrCodeInfo GetQrString(QrCodeInfo mainQrCodeInfo, byte matrixSize, out Contracts.ZipType arc, out EclRanges ranges)
        {
            arc = Contracts.ZipType.GZip;
            ranges = _eclRanges.First();
            QrCodeInfo res = null;
            // Ranges with no error correction are skipped; ToList fixes the sequence before the
            // loop.
            foreach (var eclRange in _eclRanges.Where(a => a.ErrCorrLevel != ErrorCorrectionLevelExternal.None).ToList())
            {
                Contracts.ZipType newArc;
                var newRes = getQrString(mainQrCodeInfo, eclRange, matrixSize, out newArc);
                // A range where not even rank 0 fits ends the search, so later ranges are never
                // tried; this relies on ranges that fail being listed after those that succeed.
                if (newRes == null)
                    break;
                ranges = eclRange;
                res = newRes;
                arc = newArc;
            }
            return res;
        }

        /// <summary>
        /// Walks _priority.Values, ranks 0 through 20, adding one more field each step and keeping
        /// the last snapshot whose prefixed string is shorter than the range limit. Example: with
        /// BytesTo 300, if ranks 0 to 5 give lengths up to 290 and rank 6 gives 310, the result
        /// holds fields through rank 5. It returns null with EncodeGZip when rank 0 alone does not
        /// fit.
        /// </summary>
        private QrCodeInfo getQrString(QrCodeInfo mainQrCodeInfo, EclRanges eclRange,  byte matrixSize, out Contracts.ZipType arc)
        {
            // Single throws if the range list has no entry for this matrix size, or more than one.
            var range = eclRange.RangeList.Single(a => a.MatrixSize == matrixSize); //Доступный диапазон для конкретной матрицы
            QrCodeInfo res = null;
            arc = Contracts.ZipType.EncodeGZip;
            QrCodeInfo curQrCode = mainQrCodeInfo.Clone();
            foreach (var priority in _priority.Values)
            {
                // Null or missing values are skipped, so a higher rank can give the same XML as
                // the one before it.
                var root = GetXElement(priority).ToString();
                string encodedData;
                // getBestArc returns the chosen compression and hands back the encoded text that
                // goes into the code.
                var curArc = getBestArc(root, out encodedData);
                curQrCode.Data = encodedData;
                // The prefix is built with 1 and 1 as its two numeric arguments, and its string
                // length is what is checked against the limit.
                var qrCodePrefix = new QrCodePrefix(curQrCode, curArc, 1, 1);
                // The string must be strictly shorter than BytesTo; reaching it stops growth at
                // the previous rank.
                if (range.BytesTo <= qrCodePrefix.QrCodeString.Length)
                    break;
                // A clone is kept because curQrCode.Data is overwritten on the next rank.
                res = curQrCode.Clone();
                arc = curArc;
            }
            return res;
        }

        /// <summary>
        /// Emits an "r" element holding every non-null field with rank up to priority, in rank
        /// order. Any priority of 20 or more includes all fields; a negative one gives an empty
        /// root.
        /// </summary>
        public XElement GetXElement(int priority)
        {
            var el = new XElement(ROOT_ELEMENT_NAME);
            foreach (var p in _priority.Where(p => p.Value <= priority).OrderBy(p => p.Value))
            {
                var val = getValue(p.Key);
                if (val != null)
                    el.Add(new XElement(p.Key, val));
            }
            return el;
        }

        /// <summary>
        /// Emits only the fields whose ranks are listed, ordered by those ranks rather than by
        /// argument order. Example: (3, 0) gives "st" then "pd"; (1, 1) gives "fio" twice; a number
        /// without a rank is ignored; null values are skipped.
        /// </summary>
        public XElement GetXElementWithFixedNodes(params int[] pItemsSelected)
        {
            var el = new XElement(ROOT_ELEMENT_NAME);
            foreach (var p in _priority.Join(pItemsSelected, p => p.Value, ps => ps, (p, ps) => new { p, ps }).OrderBy(a => a.ps).Select(a => a.p))
            {
                var val = getValue(p.Key);
                if (val != null)
                    el.Add(new XElement(p.Key, val));
            }
            return el;
        }

        public void AddExternalProperties(ReserveData e)
        {
            // Copies every non-null value from the other instance, overwriting this one's; null
            // entries there never clear a value here.
            foreach (var key in e.ItemsCollection.AllKeys)
            {
                if (e.ItemsCollection[key] != null)
                    ItemsCollection[key] = e.ItemsCollection[key];
            }
            raisePropertyChangedAll();
        }

        /// <summary>
        /// Static, so one value is shared by all instances and threads.
        /// </summary>
        public static int LastStoredPropertyIndex { get; set; }

        public static ReserveData Parse(QrCodePrefix prefix)
        {
            // Unzips the prefixed payload and builds the instance from its XML; the root name is
            // not checked, and malformed XML throws from XElement.Parse.
            lock (__parseLocker)
                return new ReserveData(XElement.Parse(QrCodePrefix.UnzipMany(prefix).Data));
        }
    }
}
