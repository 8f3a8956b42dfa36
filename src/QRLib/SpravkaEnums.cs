/*
 * Declares plain enums: a cost category, a document kind, and error-correction levels L to H plus
 * None.
 */
namespace QRLib
{
    public enum CostEnumType
    {
        Self, Married, Child
    }

    public enum DocSpecificEnumType
    {
        Specific,
        Main
    }
    
    public enum ErrorCorrectionLevelExternal
    {
        L, //7% correction
        M, //15% correction
        Q, //25% correction
        H, //30% correction
        None
    }
}
