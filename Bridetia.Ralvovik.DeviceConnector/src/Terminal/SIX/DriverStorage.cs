/*
 * Holds one shared Driver instance from tk_eft in a static field.
 */
using tk_eft;

namespace Bridetia.Ralvovik.DeviceConnector.Terminal.SIX
{
    public static class DriverStorage
    {
        public static Driver EFT;
    }
}
