/*
 * Names the kinds of ZVT messages this code tells apart: acknowledgements, status, completion,
 * abort, print output and images.
 */
namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT
{
    public enum CommandType
    {
        Unknown,
        PositiveACK,
        NegativeACK,
        StatusInformation,
        Completion,
        Abort,
        PrintLine,
        IntermediateStatusInformation,
        PrintTextblock,
        SignatureStatusInformation,
        HasMoreImages,
        LastImage   
    }
}
