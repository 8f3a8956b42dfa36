/*
 * Declares the two page types as enum members of a data contract in the shared namespace.
 */
using System.Runtime.Serialization;

namespace QRLib.Builder
{
    [DataContract(Namespace = DocfileSpravka.NamespaceV1)]
    public enum SpravkaPageType
    {
        [EnumMember]
        NorrivioDefault,

        [EnumMember]
        Mintrud
    }
}
