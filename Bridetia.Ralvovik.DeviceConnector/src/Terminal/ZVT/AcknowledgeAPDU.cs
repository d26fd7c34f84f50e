/*
 * Builds a frame with class 0x80, instruction 0x00 and no data, which ResponseAPDU classifies as
 * PositiveACK.
 */
namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT
{
    class AcknowledgeAPDU : APDU
    {
        public AcknowledgeAPDU()
        {
            SetControlField();
        }


        void SetControlField()
        {
            SetClass(0x80);
            SetInstr(0x00);
        }
    }
}
