/*
 * Assembles one package XML string from scanned pages. The constructor sorts the pages. BuildXml
 * writes a "Пакет" root holding a "Справки" element, with the section-0 page's XML or an empty
 * "Справка" as the body. It then adds one "Атрибут" wrapper per named section in SpravkaStructure
 * and fills it with that section's pages. Section-1 pages go through AddPageIncome, which copies
 * only income items and can record a printer name. That name is written last. _printerName lives
 * for one build and is reset by Clear at its start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace QRLib.Builder
{
    public class XmlBuilder
    {
        /// <summary>
        /// Kept in section order, then page order, by the constructor; BuildXml filters by section
        /// and relies on that order for page sequence.
        /// </summary>
        public Page[] Pages;


        /// <summary>
        /// Printer name taken from the first section-1 page during a build and appended at the end.
        /// </summary>
        private string _printerName;

        public XmlBuilder(IEnumerable<Page> pages)
        {
            // For example, pages with (section, page) of (1,2), (0,1) and (1,1) become (0,1),
            // (1,1), (1,2).
            Pages = pages.OrderBy(p => p.SectionNumber).ThenBy(p => p.PageNumberInSection).ToArray();
        }

        public string BuildXml()
        {
            // Without this reset, a printer name from a previous build would be written into this
            // one.
            Clear();

            XmlDocument xml = new XmlDocument();
            xml.AppendChild(xml.CreateElement("Пакет"));
            if (xml.DocumentElement == null)
            {
                throw new Exception("Не найден xml.DocumentElement");
            }
            XPathNavigator elementPackage = xml.DocumentElement.CreateNavigator();
            elementPackage.AppendChild("<Атрибут Имя=\"Справки\"/>");
            // The new element is the root's only child, so this moves the navigator onto it.
            elementPackage.MoveToFirstChild();
            Page coverPage = Pages.FirstOrDefault(p => p.SectionNumber == 0);
            // The cover XML is appended as-is, so its root must be named "Справка" or the section
            // lookups below find nothing and throw.
            elementPackage.AppendChild((coverPage != null && !string.IsNullOrEmpty(coverPage.Xml)) ? coverPage.Xml : "<Справка></Справка>");
            elementPackage.MoveToFirstChild();

            // Only sections with an XML name are written, in ascending section number; pages in
            // other sections are not emitted.
            foreach (SpravkaStructure.Section section in SpravkaStructure.Sections.Where(s => !string.IsNullOrEmpty(s.XmlName)).OrderBy(s => s.SectionNumber))
            {
                Page[] pagesInSection = Pages.Where(x => x.SectionNumber == section.SectionNumber).ToArray();
                // A section with no pages gets no wrapper element.
                if (pagesInSection.Any())
                {
                    for (int i = 0; i < pagesInSection.Length; i++)
                    {
                        if (i == 0)
                        {
                            elementPackage.AppendChild("<Атрибут Имя=\"" + section.XmlName + "\"/>");
                            // AppendChild leaves the navigator on the parent, so the new wrapper
                            // is found again by name to move into it.
                            XmlNode sectionNode = xml.SelectSingleNode("Пакет/Атрибут[@Имя=\"Справки\"]/Справка/Атрибут[@Имя=\"" + section.XmlName + "\"]");
                            if (sectionNode == null)
                            {
                                throw new Exception("Не найдена секция в XML");
                            }
                            elementPackage.MoveTo(sectionNode.CreateNavigator());
                        }
                        AddPage(elementPackage, pagesInSection[i]);
                    }
                    // Back on the Справка element, so the next section's wrapper becomes a
                    // sibling.
                    elementPackage.MoveToParent();
                }
            }

            // The printer element comes after all sections as the last child of Справка.
            if (!string.IsNullOrEmpty(_printerName))
            {
                XmlElement elementPrinterName = xml.CreateElement("Атрибут");
                elementPrinterName.SetAttribute("Имя", "НазваниеПринтера");
                elementPrinterName.InnerText = _printerName;
                XmlNode elementSpravka = xml.SelectSingleNode("Пакет/Атрибут[@Имя=\"Справки\"]/Справка");
                if (elementSpravka == null)
                {
                    throw new Exception("Не найден элемент xml Справка");
                }
                elementSpravka.AppendChild(elementPrinterName);
            }

            // No declaration was added, so the result starts at the Пакет element.
            return xml.InnerXml;
        }

        private void AddPage(XPathNavigator elementSpravka, Page page)
        {
            if (page.SectionNumber == 1)
            {
                AddPageIncome(elementSpravka, page);
            }
            else
            {
                AddPageDefault(elementSpravka, page);
            }
        }

        /// <summary>
        /// For a "Страница" root, only each Доход under Страница/Доходы is appended and the rest of
        /// the page is dropped; any other root is copied like a default page.
        /// </summary>
        private void AddPageIncome(XPathNavigator elementSpravka, Page page)
        {
            XDocument xDocument = XDocument.Parse(page.Xml);
            if (xDocument.Root == null)
            {
                throw new ArgumentException("Некорректный XML страницы");
            }
            if (xDocument.Root.Name == "Страница")
            {
                XElement[] incomesPageIncomes = xDocument.XPathSelectElements("Страница/Доходы/Доход").ToArray();
                foreach (XElement incomeItem in incomesPageIncomes)
                {
                    elementSpravka.AppendChild(incomeItem.ToString());
                }

                // Only the section's first page is checked, so a printer name on later pages is
                // ignored.
                if (page.PageNumberInSection == 1)
                {
                    XElement elementPrinterName = xDocument.XPathSelectElement("Страница/СлужебнаяИнформация/НазваниеПринтера");
                    if (elementPrinterName != null)
                    {
                        _printerName = elementPrinterName.Value;
                        return;
                    }
                }
            }
            else
            {
                AddPageDefault(elementSpravka, page);
            }
        }

        /// <summary>
        /// Appends the root's inner XML, dropping the root tag; for example, a page of
        /// &lt;P&gt;&lt;A/&gt;&lt;B/&gt;&lt;/P&gt; contributes &lt;A/&gt;&lt;B/&gt; to the wrapper.
        /// </summary>
        private static void AddPageDefault(XPathNavigator elementSpravka, Page page)
        {
            using (var stringReader = new System.IO.StringReader(page.Xml))
            {
                using (XmlReader reader = XmlReader.Create(stringReader))
                {
                    // Skips any declaration and whitespace so ReadInnerXml starts at the root
                    // element.
                    reader.MoveToContent();
                    elementSpravka.AppendChild(reader.ReadInnerXml());
                }
            }
        }

        private void Clear()
        {
            _printerName = null;
        }

        /// <summary>
        /// One page's XML and position; in this class only Xml, SectionNumber and
        /// PageNumberInSection are read, and the numbers default to -1.
        /// </summary>
        public class Page
        {
            public string ScanKey;
            public string Xml;
            public string Version;
            public SpravkaPageType Type;
            public int SectionNumber = -1;
            public int PageNumberInSection = -1;
            public int PageCountInDocument = -1;
            public int PageCountInSection = -1;
        }
    }
}
