namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT
{
    /// <summary>
    /// Negative acknowledgement (class 84). The instruction byte carries the error code, and the
    /// parameterless constructor sends 00.
    /// </summary>
    class NegativeAcknowledgeAPDU: APDU
    {
        public NegativeAcknowledgeAPDU():this(0) { }

        public NegativeAcknowledgeAPDU(byte instr)
        {
            SetControlField(instr);
        }

        void SetControlField(byte instr)
        {
            SetClass(0x84);
            SetInstr(instr);
        }
    }
}
