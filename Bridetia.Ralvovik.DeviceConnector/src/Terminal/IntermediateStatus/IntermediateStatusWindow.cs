using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Bridetia.Ralvovik.DeviceConnector.Display;
using Bridetia.Ralvovik.DeviceConnector.Global;

namespace Bridetia.Ralvovik.DeviceConnector.Terminal.IntermediateStatus
{
    /// <summary>
    /// Window showing the intermediate status info
    /// </summary>
    public class IntermediateStatusWindow : Window
    {
        /// <summary>
        /// This is the log subfolder name for errors from this window.
        /// </summary>
        private static readonly string LogSubfolder = "IntermediateStatus";

        /// <summary>
        /// Screen settings of the intermediate status window.
        /// </summary> 
        public static IntermediateStatusSettings settings = new IntermediateStatusSettings();
        
        /// <summary>
        /// TextBlock controll for the intermediate status caption
        /// </summary>
        private TextBlock _intermediateStatusCaption;

        /// <summary>
        /// TextBlock controll for the intermediate status info text
        /// </summary>
        private TextBlock _intermediateStatusText;

        /// <summary>
        /// Initialize the window
        /// </summary> 
        public void Initialize()
        {
            System.Windows.Forms.Screen screen = null;

            // A ScreenNo beyond the attached screens gives no screen.
            if (settings.ScreenNo < 0)
                screen = System.Windows.Forms.Screen.AllScreens.Where(s => s.Primary).FirstOrDefault();
            else
                screen = System.Windows.Forms.Screen.AllScreens.ElementAtOrDefault(settings.ScreenNo);

            // Without a screen, the window keeps its default size and position.
            if (screen != null)
            {
                this.Topmost = true;
                this.WindowStyle = System.Windows.WindowStyle.None;
                this.Loaded += Window_Loaded;
                this.WindowStartupLocation = WindowStartupLocation.Manual;

                if (settings.WindowHeight <= 0)
                    this.Height = screen.WorkingArea.Height * 0.8;
                else
                    this.Height = settings.WindowHeight;

                if (settings.WindowWidth <= 0)
                    this.Width = screen.WorkingArea.Width * 0.8;
                else
                    this.Width = settings.WindowWidth;

                // Left and Top are the start edge plus half of the size left over. For example,
                // with Top 0, height 1000 and window height 800, Top is 100.
                this.Top = screen.WorkingArea.Top + (screen.WorkingArea.Height - this.Height) / 2;
                this.Left = screen.WorkingArea.Left + (screen.WorkingArea.Width - this.Width) / 2;
            }

            StackPanel stackPanel = new StackPanel();
            stackPanel.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            stackPanel.VerticalAlignment = System.Windows.VerticalAlignment.Center;

            // The caption is shown only when a caption text is set.
            if (!string.IsNullOrEmpty(settings.CaptionText))
            {
                _intermediateStatusCaption = new TextBlock();
                _intermediateStatusCaption.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                _intermediateStatusCaption.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                _intermediateStatusCaption.TextWrapping = TextWrapping.WrapWithOverflow;
                // Without a font size the default one stays.
                if (settings.FontSize > 0)
                    _intermediateStatusCaption.FontSize = settings.FontSize;
                _intermediateStatusCaption.FontWeight = FontWeights.Bold;
                _intermediateStatusCaption.Text = settings.CaptionText;
                _intermediateStatusCaption.FontFamily = Helper.GetFont(settings.FontFamily);
                stackPanel.Children.Add(_intermediateStatusCaption);
            }

            _intermediateStatusText = new TextBlock();
            _intermediateStatusText.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            _intermediateStatusText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            _intermediateStatusText.TextWrapping = TextWrapping.WrapWithOverflow;
            if (settings.FontSize > 0)
                _intermediateStatusText.FontSize = settings.FontSize;
            // This placeholder is shown until SetStatusText is called.
            _intermediateStatusText.Text = "Zwischenstatustext";
            _intermediateStatusText.FontFamily = Helper.GetFont(settings.FontFamily);
            stackPanel.Children.Add(_intermediateStatusText);

            Content = stackPanel;
        }

        /// <summary>
        /// Set status text of the info window
        /// </summary>
        /// <param name="text">Text to show</param>
        public void SetStatusText(string text)
        {
            //See, if the thread is already the owner of the ui element, if so do it
            //otherwise use dispatcher and let the windows main thread do it...
            if (!Dispatcher.CheckAccess())
            {
                // Invoke blocks the calling thread until the UI thread has done the update.
                Dispatcher.Invoke(delegate { SetStatusText(text); });
                return;
            }

            _intermediateStatusText.Text = text;
        }

        /// <summary>
        /// Close the window
        /// </summary>
        public void CloseWindow()
        {
            //See, if the thread is already the owner of the ui element, if so do it
            //otherwise use dispatcher and let the windows main thread do it...
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(delegate { CloseWindow(); });
                return;
            }

            Close();
        }

        /// <summary>
        /// Ändern der Bildschirmsettings.
        /// </summary>
        /// <param name="jsonString">Bildschirmeinstellungen im Json-Format</param>
        public void UpdateSettings(string jsonString)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(jsonString))
                {
                    JsonElement root = doc.RootElement;
                    // Unknown properties are ignored, and a value of the wrong type is logged
                    // without stopping the other properties.
                    foreach (JsonProperty prop in root.EnumerateObject())
                    {
                        try
                        {
                            switch (prop.Name)
                            {
                                case "showIntermediateStatus":
                                    settings.ShowIntermediateStatus = prop.Value.GetBoolean();
                                    break;
                                case "screenNo":
                                    settings.ScreenNo = prop.Value.GetInt32();
                                    break;
                                case "captionText":
                                    settings.CaptionText = prop.Value.GetString();
                                    break;
                                case "fontSize":
                                    settings.FontSize = prop.Value.GetDouble();
                                    break;
                                case "windowWidth":
                                    settings.WindowWidth = prop.Value.GetInt32();
                                    break;
                                case "windowHeight":
                                    settings.WindowHeight = prop.Value.GetInt32();
                                    break;
                                case "fontFamily":
                                    settings.FontFamily = prop.Value.GetString();
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logging.Error(LogSubfolder, ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // JSON that cannot be parsed is logged, and the settings keep their earlier
                // values.
                Logging.Error(LogSubfolder, ex);
            }
        }

        /// <summary>
        /// Reset topmost when loaded
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Topmost is set only while the window loads, so it comes to the front but other
            // windows can cover it later.
            this.Topmost = false;
        }
    }
}
