/*
 * Builds a borderless window over one screen's working area and stacks three layers in a
 * six-column grid: a media cell holding a looping video and a timer-driven slide show, the receipt
 * preview, and a centred QR panel drawn on top. Initialize must run first, because it creates
 * every element the other methods use, and until then they fail on null fields. SetReceiptPosition
 * moves the receipt and media cells between columns, while the video, the slide show and the QR
 * panel are shown and hidden by their own calls through Visibility. The slide show's file list,
 * index and timer are shared by PlaySlideShow, the tick handler and StopSlideShow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QRCoder;

namespace Bridetia.Ralvovik.DeviceConnector.Display
{
    /// <summary>
    /// The customer display: from back to front a media area (video and slide show), the receipt
    /// and a QR area, over the working area of one screen.
    /// </summary>
    public class Monitor : Window
    {
        /// <summary>
        /// Six columns, so a third of the window is two of them and a half three.
        /// </summary>
        private const int Columns = 6;

        private Grid _mainGrid;
        private Grid _mediaArea;
        private MediaElement _video;
        private Image _slide;
        private ReceiptPreview _receipt;
        private StackPanel _qrArea;
        private TextBlock _qrHeader;
        private Image _qrImage;
        private TextBlock _qrFooter;

        /// <summary>
        /// Null when no slide show runs; PlaySlideShow stops any earlier timer before it makes a
        /// new one, so at most one ticks.
        /// </summary>
        private DispatcherTimer _slideTimer;
        /// <summary>
        /// Files of the running or last slide show and the one on view; while the timer runs the
        /// list is never empty and the index stays within it.
        /// </summary>
        private List<string> _slideFiles;
        private int _slideIndex;

        public void Initialize(int screenNo, ReceiptPreviewType type)
        {
            System.Windows.Forms.Screen screen;

            // A negative number picks the primary screen; any other number indexes AllScreens and
            // throws when it is past the last screen.
            if (screenNo < 0)
                screen = System.Windows.Forms.Screen.AllScreens.Where(s => s.Primary).FirstOrDefault();
            else
                screen = System.Windows.Forms.Screen.AllScreens[screenNo];

            // No border, no title bar and a fixed size, placed by hand on the working area, which
            // leaves the taskbar uncovered.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = screen.WorkingArea.Left;
            Top = screen.WorkingArea.Top;
            Width = screen.WorkingArea.Width;
            Height = screen.WorkingArea.Height;

            _mainGrid = new Grid();
            // A ColumnDefinition defaults to one star, so the six columns share the width equally.
            for (int i = 0; i < Columns; i++)
                _mainGrid.ColumnDefinitions.Add(new ColumnDefinition());

            // Manual loading is needed for PlayVideo and StopVideo to call Play and Stop, which
            // MediaElement refuses otherwise; MediaEnded restarts the video so that it loops.
            _video = new MediaElement() { LoadedBehavior = MediaState.Manual, Visibility = Visibility.Collapsed };
            _video.MediaEnded += Video_MediaEnded;
            _slide = new Image() { Stretch = Stretch.Uniform, Visibility = Visibility.Collapsed };
            _mediaArea = new Grid();
            // Video and slide share one cell; the slide is added later, so it is drawn over the
            // video when both are visible.
            _mediaArea.Children.Add(_video);
            _mediaArea.Children.Add(_slide);

            _receipt = new ReceiptPreview(type);

            _qrHeader = new TextBlock() { HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            // Stretch.None keeps the generated bitmap at its own size, so pixelsPerModule in
            // ShowQrCode decides how large the code appears.
            _qrImage = new Image() { Stretch = Stretch.None };
            _qrFooter = new TextBlock() { HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            _qrArea = new StackPanel() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
            _qrArea.Children.Add(_qrHeader);
            _qrArea.Children.Add(_qrImage);
            _qrArea.Children.Add(_qrFooter);

            // Later children draw above earlier ones, so the QR panel covers the receipt, which
            // covers the media area.
            _mainGrid.Children.Add(_mediaArea);
            _mainGrid.Children.Add(_receipt);
            _mainGrid.Children.Add(_qrArea);
            // The QR panel spans every column and is centred, whatever position the receipt has.
            Place(_qrArea, 0, Columns);
            SetReceiptPosition(ReceiptPosition.Full);

            Content = _mainGrid;
        }

        /// <summary>
        /// A colour, or the path of an image file.
        /// </summary>
        public void SetBackground(string displayBackground)
        {
            // Empty input keeps the current background.
            if (string.IsNullOrEmpty(displayBackground))
                return;

            // An existing file is loaded as an image by its absolute path, because the Uri
            // constructor rejects a relative one; UniformToFill covers the whole window and crops
            // the overflow. Any other text must be a colour BrushConverter knows, or the
            // conversion throws.
            if (File.Exists(displayBackground))
                Background = new ImageBrush(new BitmapImage(new Uri(Path.GetFullPath(displayBackground)))) { Stretch = Stretch.UniformToFill };
            else
                Background = Helper.GetBrush(displayBackground);
        }

        /// <summary>
        /// This and the receipt methods below hand their arguments straight to the ReceiptPreview
        /// built in Initialize.
        /// </summary>
        public void SetReceiptStyle(string font, string background, string foreground, int fontSize, int margin, int itemMargin)
        {
            _receipt.SetStyle(font, background, foreground, fontSize, margin, itemMargin);
        }

        public void SetReceiptRowHeight(int row, double height)
        {
            _receipt.SetRowHeight(row, height);
        }

        public void SetReceiptColumnWidth(int column, double width)
        {
            _receipt.SetColumnWidth(column, width);
        }

        public void ClearReceipt()
        {
            _receipt.Clear();
        }

        public void SetReceiptContent(IEnumerable<ReceiptPreviewLine> lines)
        {
            _receipt.AddContent(lines);
        }

        public void ScrollReceiptToEnd()
        {
            _receipt.ScrollToEnd();
        }

        public void ScrollReceiptToBegin()
        {
            _receipt.ScrollToBegin();
        }

        /// <summary>
        /// Left, Center and Right take a third of the window, SplitLeft and SplitRight a half with
        /// the media area in the other half; otherwise the media area fills the window.
        /// </summary>
        public void SetReceiptPosition(ReceiptPosition position)
        {
            // None only hides the receipt: no case below matches it, so the receipt keeps its last
            // columns for the next time it is shown.
            _receipt.Visibility = position == ReceiptPosition.None ? Visibility.Collapsed : Visibility.Visible;
            // Reset to the full width first, so that after a split the media area does not stay in
            // its half when the next position is not a split.
            Place(_mediaArea, 0, Columns);

            switch (position)
            {
                case ReceiptPosition.Left:
                    // Left takes columns 0 and 1, Center 2 and 3, Right 4 and 5, each over the
                    // full-width media area behind.
                    Place(_receipt, 0, 2);
                    break;
                case ReceiptPosition.Center:
                    Place(_receipt, 2, 2);
                    break;
                case ReceiptPosition.Right:
                    Place(_receipt, 4, 2);
                    break;
                case ReceiptPosition.Full:
                    Place(_receipt, 0, Columns);
                    break;
                case ReceiptPosition.SplitLeft:
                    // SplitLeft gives the receipt columns 0 to 2 and the media area 3 to 5;
                    // SplitRight swaps the two halves.
                    Place(_receipt, 0, 3);
                    Place(_mediaArea, 3, 3);
                    break;
                case ReceiptPosition.SplitRight:
                    Place(_receipt, 3, 3);
                    Place(_mediaArea, 0, 3);
                    break;
            }
        }

        /// <summary>
        /// Empty data hides the QR area.
        /// </summary>
        public void ShowQrCode(string data, int pixelsPerModule, string header, string footer, string font, string color, int size, string backColor)
        {
            if (string.IsNullOrEmpty(data))
            {
                // The old image and texts stay in place, hidden, until the next call with data.
                _qrArea.Visibility = Visibility.Collapsed;
                return;
            }

            // Error correction level Q; longer data gives more modules and so a larger image at
            // the same pixelsPerModule.
            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData qrCodeData = generator.CreateQrCode(data, QRCodeGenerator.ECCLevel.Q))
            {
                byte[] png = new PngByteQRCode(qrCodeData).GetGraphic(pixelsPerModule);

                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the PNG during EndInit, so the bitmap no longer needs the memory
                // stream afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(png);
                image.EndInit();
                _qrImage.Source = image;
            }

            foreach (TextBlock text in new[] { _qrHeader, _qrFooter })
            {
                // The font is reset on every call, with null or empty giving the system message
                // font, but colour and size change only when given: an empty colour or a size of
                // zero or less keeps the previous call's values.
                text.FontFamily = Helper.GetFont(font);
                if (!string.IsNullOrEmpty(color))
                    text.Foreground = Helper.GetBrush(color);
                if (size > 0)
                    text.FontSize = size;
            }

            _qrHeader.Text = header;
            _qrFooter.Text = footer;
            // An empty backColor clears the panel's background rather than keeping the old one.
            _qrArea.Background = string.IsNullOrEmpty(backColor) ? null : Helper.GetBrush(backColor);
            _qrArea.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Plays a video file or address, from the start again when it ends.
        /// </summary>
        public void PlayVideo(string source)
        {
            // RelativeOrAbsolute accepts a plain file path as well as an address; a slide show is
            // not stopped here, and while it is visible it covers the video.
            _video.Source = new Uri(source, UriKind.RelativeOrAbsolute);
            _video.Visibility = Visibility.Visible;
            _video.Play();
        }

        public void StopVideo()
        {
            // Stop rewinds the video, and collapsing it uncovers whatever lies behind the media
            // cell.
            _video.Stop();
            _video.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the directory's images whose extension is named in extensions ("jpg,png"), in name
        /// order, each for intervall seconds, from the first again after the last.
        /// </summary>
        public void PlaySlideShow(string directory, int intervall, string extensions)
        {
            // Stopping first keeps a single timer, so a second call replaces the running show.
            StopSlideShow();

            // Each entry is trimmed, stripped of a leading dot and lowered, so "jpg, .PNG" gives
            // ".jpg" and ".png" to compare with each file's lowered extension.
            var allowed = extensions.Split(',').Select(e => "." + e.Trim().TrimStart('.').ToLower());
            // Sorted by full path ignoring case, so a.jpg, B.png and c.jpg show in that order.
            _slideFiles = Directory.GetFiles(directory)
                                   .Where(f => allowed.Contains(Path.GetExtension(f).ToLower()))
                                   .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                                   .ToList();

            // With no matching file the slide stays hidden, as StopSlideShow left it, and no timer
            // starts.
            if (_slideFiles.Count == 0)
                return;

            _slideIndex = 0;
            ShowSlide();
            _slide.Visibility = Visibility.Visible;

            // A DispatcherTimer ticks on the dispatcher of the thread that creates it, and each
            // tick swaps the image there.
            _slideTimer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(intervall) };
            _slideTimer.Tick += SlideTimer_Tick;
            _slideTimer.Start();
        }

        public void StopSlideShow()
        {
            if (_slideTimer != null)
            {
                _slideTimer.Stop();
                _slideTimer = null;
            }

            // The file list and the last image are kept; only the timer and the visibility change.
            _slide.Visibility = Visibility.Collapsed;
        }

        //--------------------------------------------------------------------

        private void Place(UIElement element, int column, int span)
        {
            Grid.SetColumn(element, column);
            Grid.SetColumnSpan(element, span);
        }

        private void ShowSlide()
        {
            // The file Uri needs the absolute path; the index is always within the list here, as
            // PlaySlideShow and the tick keep it.
            _slide.Source = new BitmapImage(new Uri(Path.GetFullPath(_slideFiles[_slideIndex])));
        }

        private void SlideTimer_Tick(object sender, EventArgs e)
        {
            // Wraps round: with three files the index runs 0, 1, 2, 0.
            _slideIndex = (_slideIndex + 1) % _slideFiles.Count;
            ShowSlide();
        }

        private void Video_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Rewinding and playing again loops the video until StopVideo is called.
            _video.Position = TimeSpan.Zero;
            _video.Play();
        }
    }
}
