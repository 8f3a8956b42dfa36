/*
 * Holds the XML namespace string that the page-type data contract is serialized under.
 */
namespace QRLib.Builder
{
    internal static class DocfileSpravka
    {
        public const string NamespaceV1 = "http://spravka.example/spravka_bk/2015/01/DocfileSpravka";
    }
}
