using QRLib.Builder;
using Xunit;

namespace QRLib.Tests
{
    public class XmlBuilderTests
    {
        private static XmlBuilder.Page page(int section, int number, string xml)
        {
            return new XmlBuilder.Page { SectionNumber = section, PageNumberInSection = number, Xml = xml };
        }

        [Fact]
        public void BuildXmlAssemblesThePackage()
        {
            // Pages come in mixed order. The title page (section 0) opens Справка and income pages
            // follow by page number. Section 3 becomes НедвижимоеИмущество, and the service
            // element becomes an attribute named after it at the end.
            var pages = new[]
            {
                page(3, 1, "<Страница><Объект>Квартира</Объект></Страница>"),
                page(1, 2, "<Страница><Доходы><Доход><Вид>Пенсия</Вид></Доход></Доходы></Страница>"),
                page(0, 1, "<Справка><ФИО>Иванов</ФИО></Справка>"),
                page(1, 1, "<Страница><Доходы><Доход><Вид>Зарплата</Вид></Доход></Доходы><СлужебнаяИнформация><НазваниеПринтера>HP</НазваниеПринтера></СлужебнаяИнформация></Страница>")
            };

            var xml = new XmlBuilder(pages).BuildXml();

            Assert.Equal("<Пакет><Атрибут Имя=\"Справки\"><Справка><ФИО>Иванов</ФИО>"
                + "<Атрибут Имя=\"Доходы\"><Доход><Вид>Зарплата</Вид></Доход><Доход><Вид>Пенсия</Вид></Доход></Атрибут>"
                + "<Атрибут Имя=\"НедвижимоеИмущество\"><Объект>Квартира</Объект></Атрибут>"
                + "<Атрибут Имя=\"НазваниеПринтера\">HP</Атрибут></Справка></Атрибут></Пакет>", xml);
        }

        [Fact]
        public void BuildXmlWithoutTitlePageOrIncomePageRoot()
        {
            // A root other than Страница still goes to Доходы by section number. With no title
            // page, Справка holds only the attributes.
            var pages = new[] { page(1, 1, "<Лист><Доход>100</Доход><Примечание>нет</Примечание></Лист>") };

            Assert.Equal("<Пакет><Атрибут Имя=\"Справки\"><Справка>"
                + "<Атрибут Имя=\"Доходы\"><Доход>100</Доход><Примечание>нет</Примечание></Атрибут>"
                + "</Справка></Атрибут></Пакет>", new XmlBuilder(pages).BuildXml());
        }

        [Fact]
        public void GetPageDescription()
        {
            Assert.Equal("раздел Титульный лист", SpravkaStructure.GetPageDescription(0, 1));
            Assert.Equal("раздел 3.1, страница 2", SpravkaStructure.GetPageDescription(3, 2));
            // A section index with no description gives a message, not an exception.
            Assert.Equal("неизвестный индекс раздела справки: 11", SpravkaStructure.GetPageDescription(11, 1));
        }
    }
}
