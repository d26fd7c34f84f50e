namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT.TLV
{
    /// <summary>
    /// Class of a TLV data object's tag.
    /// </summary>
    public enum TLVDataObjectClass
    {
        Unviversal,
        Application,
        ContextSpecific,
        Private
    }

    /// <summary>
    /// Primitive objects hold a value; constructed ones hold nested objects.
    /// </summary>
    public enum TLVDataObjectType
    {
        Primitive,
        Constructed
    }
}
