/*
 * Layouts for ReceiptPreview: Roll shows items only, and Table adds payments above them.
 */
namespace Bridetia.Ralvovik.DeviceConnector.Display
{
    public enum ReceiptPreviewType
    {
        Roll,
        Table
    }
}
