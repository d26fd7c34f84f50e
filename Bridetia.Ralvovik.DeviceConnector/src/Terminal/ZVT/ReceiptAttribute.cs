namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT
{
    /// <summary>
    /// Style bits of a print line's attribute, as they stand in its high nibble.
    /// </summary>
    public enum ReceiptAttribute : byte
    {
        DoubleHeight = 0x01,
        DoubleWidth = 0x02,
        Centered = 0x04
    }
}
