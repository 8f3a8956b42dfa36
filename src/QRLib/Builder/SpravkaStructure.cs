using System;

namespace QRLib.Builder
{
    /// <summary>
    /// Структура справки
    /// </summary>
    public class SpravkaStructure
    {
        /// <summary>
        /// Разделы справки
        /// </summary>
        public static readonly Section[] Sections;

        /// <summary>
        /// Секции справки
        /// </summary>
        public enum Разделы : int
        {
            /// <summary>
            /// Неизвестен
            /// </summary>
            Unknown = -1,
            /// <summary>
            ///     Титульный лист
            /// </summary>
            ТитульныйЛист,
            /// <summary>
            ///     Доходы
            /// </summary>
            Доходы,
            /// <summary>
            ///     Затрат
            /// </summary>
            Расходы,
            /// <summary>
            ///     Недвижимое имущество
            /// </summary>
            Недвижимость,
            /// <summary>
            ///     Транспортные средства
            /// </summary>
            Транспорт,
            /// <summary>
            ///     Счета
            /// </summary>
            Счета,
            /// <summary>
            ///     Ценных бумаг, зарегистрированных в установленном порядке на территори РФ
            /// </summary>
            ЦенныеБумагиАкции,
            /// <summary>
            ///     Ценных бумаг, выпущенных в иных государствах
            /// </summary>
            ЦенныеБумагиИные,
            /// <summary>
            ///     Находящихся в пользовании недвижимое имущество
            /// </summary>
            ОбязательстваНедвижимость,
            /// <summary>
            ///     Срочных обязательствах финансового характера
            /// </summary>
            ОбязательстваФинансовые,
            /// <summary>
            /// Подарки
            /// </summary>
            Подарки
        }

        /// <summary>
        /// Информация о представлении формы справки 
        /// </summary>
        public class Section
        {
            #region Информационные свойства

            /// <summary>
            /// Идентификационный номер раздела
            /// </summary>
            public Разделы Kind;
            /// <summary>
            /// Номер раздела справки
            /// </summary>
            public string ReportNumber;
            /// <summary>
            /// Псевдоним дла печати справки
            /// </summary>
            public string ReportAlias;
            /// <summary>
            /// Для ситуаций, когда необходимо указать, что раздел должен содержать всегда одну страницу.
            /// </summary>
            public int? FixedPageCount;
            /// <summary>
            /// Имя узла в xml-файле
            /// </summary>
            public string XmlName;
            #endregion

            /// <summary>
            /// Порядковый номер в списке форм справок
            /// </summary>
            public int SectionNumber { get { return (int)Kind; } }
            /// <summary>
            /// Определяет включен ли текущий раздел в справку для заданной версии формата документа
            /// </summary>
            public Func<string, bool> IsRequiredIn;
        }

        /// <summary>
        /// Sections must list entries in the same order as the Разделы values. SectionNumber is
        /// (int)Kind, and GetPageDescription indexes Sections by that number, so a reordered entry
        /// would describe the wrong section.
        /// </summary>
        static SpravkaStructure()
        {
            Sections = new Section[]
            {
                new Section
                {
                    // Разделы.Unknown is -1 and has no entry here. The range check in
                    // GetPageDescription turns it into the "unknown index" text instead of an
                    // exception.
                    Kind = Разделы.ТитульныйЛист,
                    ReportNumber="Титульный лист",
                    ReportAlias = "Титульный лист",
                    FixedPageCount = 1,
                    XmlName = "",
                    IsRequiredIn = version => true
                },
                new Section {Kind = Разделы.Доходы, ReportNumber="1", ReportAlias = "1. Сведения о доходах", XmlName = "Доходы", IsRequiredIn = version => true},
                new Section {Kind = Разделы.Расходы, ReportNumber="2", ReportAlias = "2. Сведения о расходах", XmlName = "Расходы", IsRequiredIn = version => true},
                new Section {Kind = Разделы.Недвижимость, ReportNumber="3.1", ReportAlias = "3.1. Сведения об имуществе. Недвижимое имущество", XmlName = "НедвижимоеИмущество", IsRequiredIn = version => true},
                new Section {Kind = Разделы.Транспорт, ReportNumber="3.2", ReportAlias = "3.2. Сведения об имуществе. Транспортные средства", XmlName = "ТранспортныеСредства", IsRequiredIn = version => true},
                new Section {Kind = Разделы.Счета, ReportNumber="4", ReportAlias = "4. Сведения о счетах в банках и иных кредитных организациях", XmlName = "Счета", IsRequiredIn = version => true},
                new Section {Kind = Разделы.ЦенныеБумагиАкции, ReportNumber="5.1", ReportAlias = "5.1. Сведения о ценных бумагах. Акции и иное участие в коммерческих организациях и фондах", XmlName = "ЦенныеБумаги", IsRequiredIn = version => true},
                new Section {Kind = Разделы.ЦенныеБумагиИные, ReportNumber="5.2", ReportAlias = "5.2. Сведения о ценных бумагах. Иные ценные бумаги", XmlName = "ИныеЦенныеБумаги", IsRequiredIn = version => true},
                new Section {Kind = Разделы.ОбязательстваНедвижимость, ReportNumber="6.1", ReportAlias = "6.1. Сведения об обязательствах имущественного характера. Объекты недвижимого имущества, находящиеся в пользовании", XmlName = "НедвижимоеИмуществоВПользовании", IsRequiredIn = version => true},
                new Section {Kind = Разделы.ОбязательстваФинансовые, ReportNumber="6.2", ReportAlias = "6.2. Сведения об обязательствах имущественного характера. Срочные обязательства финансового характера", XmlName = "СрочныеОбязательства", IsRequiredIn = version => true},
                new Section {Kind = Разделы.Подарки, ReportNumber="7", ReportAlias = "7. Подарки", XmlName = "Подарки", IsRequiredIn = version => !string.IsNullOrEmpty(version) && new Version(version) >= new Version(0,0,2,47)},
            };
        }

        /// <summary>
        /// Получить описание страницы справки
        /// </summary>
        public static string GetPageDescription(int sectionNumber, int pageNumberInSection)
        {
            // Out-of-range numbers, including -1 for Unknown, return a readable message rather
            // than throwing.
            if (sectionNumber < 0 || sectionNumber >= Sections.Length)
                return string.Format("неизвестный индекс раздела справки: {0}", sectionNumber);
            var section = Sections[sectionNumber];
            // Only single-page sections drop the page number. Section 0 gives "раздел Титульный
            // лист", while section 3, page 2 gives "раздел 3.1, страница 2". A null FixedPageCount
            // or any value other than 1 keeps the page.
            if (section.FixedPageCount.HasValue && section.FixedPageCount.Value == 1)
                return "раздел " + section.ReportNumber;
            return string.Format("раздел {0}, страница {1}", section.ReportNumber, pageNumberInSection);
        }
    }
}
