/*
 * Length formats of ZVT fields: FIXED, LLVAR, LLLVAR or TLV.
 */
namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT
{
    public enum VarType
    {
        FIXED,
        LLVAR,
        LLLVAR,
        TLV
    }
}
