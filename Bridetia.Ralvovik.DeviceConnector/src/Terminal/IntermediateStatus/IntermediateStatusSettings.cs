/*
 * Display options for the intermediate status window, set from JSON by UpdateSettings and read by
 * Initialize.
 */
namespace Bridetia.Ralvovik.DeviceConnector.Terminal.IntermediateStatus
{
    /// <summary>
    /// Settings for intermidiate status window
    /// </summary>
    public class IntermediateStatusSettings
    {
        public bool ShowIntermediateStatus { get; set; }
        /// <summary>
        /// A negative number selects the primary screen.
        /// </summary>
        public int ScreenNo { get; set; }
        public string CaptionText { get; set; }
        public double FontSize { get; set; }
        public string FontFamily { get; set; }
        /// <summary>
        /// Zero or less uses 80% of the screen's working area.
        /// </summary>
        public int WindowWidth { get; set; }
        public int WindowHeight { get; set; }
    } 
}
