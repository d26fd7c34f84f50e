/*
 * Exposes one shared Monitor through static methods, so callers can drive the display with plain
 * strings and numbers. Initialize must run first: it closes any earlier monitor and builds a new
 * one. The other methods forward to the current monitor and do nothing while none exists. Each
 * method catches every exception and logs it under the Display subfolder, so no error reaches the
 * caller. UpdateContent turns a position name and a JSON array of receipt lines into a fresh
 * receipt.
 */
using System;
using System.Text.Json;
using System.Windows;
using Bridetia.Ralvovik.DeviceConnector.Global;

namespace Bridetia.Ralvovik.DeviceConnector.Display
{
    /// <summary>
    /// UpdateContent parses these names from a string, passing None as the default.
    /// </summary>
    public enum ReceiptPosition
    {
        None,
        Left,
        Center,
        Right,
        Full,
        SplitLeft,
        SplitRight
    }

    public class Wrapper
    {
        /// <summary>
        /// The single monitor used by every static method; it stays null until Initialize runs.
        /// </summary>
        private static Monitor _monitor;

        /// <summary>
        /// Subfolder name passed to Logging.Error for each caught exception.
        /// </summary>
        private const string _subFolder = "Display";

        //--------------------------------------------------------------------

        static Wrapper()
        {
            _monitor = null;
        }

        //--------------------------------------------------------------------

        public static void Initialize(int screenNo, string receiptPreviewType, string displayBackground, string font, string background, string foreground, int fontSize, int margin, int itemMargin)
        {
            try
            {
                ReceiptPreviewType type;
                // Roll is passed as the default preview type.
                EnumHelper.ConvertEnumByStringComparison(receiptPreviewType, out type, ReceiptPreviewType.Roll);

                // The earlier monitor is closed before a new one replaces it.
                if (_monitor != null)
                    _monitor.Close();
                
                // The screen and preview type are set first, then the background, then the receipt
                // style.
                _monitor = new Monitor();
                _monitor.Initialize(screenNo, type);
                _monitor.SetBackground(displayBackground);
                _monitor.SetReceiptStyle(font, background, foreground, fontSize, margin, itemMargin);
            }
            catch(Exception ex)
            {
                Logging.Error(_subFolder, ex);
            }
        }

        /// <summary>
        /// Forwards to the current monitor; any exception is logged rather than thrown.
        /// </summary>
        public static void SetReceiptRowHeight(int row, double height)
        {
            if (_monitor != null)
            {
                try
                {
                    _monitor.SetReceiptRowHeight(row, height);

                }
                catch (Exception ex)
                {
                    Logging.Error(_subFolder, ex);
                }
            }
        }

        public static void SetReceiptColumnWidth(int column, double width)
        {
            if (_monitor != null)
            {
                try
                {
                    _monitor.SetReceiptColumnWidth(column, width);
                }
                catch (Exception ex)
                {
                    Logging.Error(_subFolder, ex);
                }
            }
        }

        public static void UpdateContent(string position, string data, bool scrollToEnd)
        {
            if (_monitor != null)
            {
                try
                {
                    ReceiptPosition receiptPosition;
                    EnumHelper.ConvertEnumByStringComparison(position, out receiptPosition, ReceiptPosition.None);

                    // System.Text.Json matches property names case-sensitively by default, so the
                    // keys must read Area, Description, Amount, Color, Size and Bold. Invalid JSON
                    // throws here, before ClearReceipt runs, so the shown receipt is left as it
                    // was.
                    ReceiptPreviewLine[] lines = JsonSerializer.Deserialize<ReceiptPreviewLine[]>(data);                    
                   
                    // The order is clear, then position, then lines, then the optional scroll to
                    // the end.
                    _monitor.ClearReceipt();
                    _monitor.SetReceiptPosition(receiptPosition);
                    _monitor.SetReceiptContent(lines);
                    
                    if (scrollToEnd)
                        _monitor.ScrollReceiptToEnd();
                }
                catch(Exception ex)
                {
                    Logging.Error(_subFolder, ex);
                }
            }
        }

        public static void ClearReceipt()
        {
            if (_monitor != null)
            {
                try
                {
                    _monitor.ClearReceipt();
                }
                catch(Exception ex)
                {
                    Logging.Error(_subFolder, ex);
                }
            }
        }

        public static void ScrollReceiptToEnd()
        {
            if (_monitor != null)
            {
                try
                {
                    _monitor.ScrollReceiptToEnd();
                }
                catch(Exception ex)
                {
                    Logging.Error(_subFolder, ex);
                }
            }
        }

        public static void ScrollReceiptToBegin()
        {
            if (_monitor != null)
            {
                try
                {
                    _monitor.ScrollReceiptToBegin();
                }
                catch (Exception ex)
                {
                    Logging.Error(_subFolder, ex);
                }
            }
        }

        /// <summary>
        /// Passes every QR code setting through unchanged.
        /// </summary>
        public static void ShowQrCode(string data, int pixelsPerModule, string header, string footer, string font, string color, int size, string backColor)
        {
            if (_monitor != null)
            {
                try
                {
                    _monitor.ShowQrCode(data, pixelsPerModule, header, footer, font, color, size, backColor);
                }
                catch(Exception ex)
                {
                    Logging.Error(_subFolder, ex);
                }
            }
        }

        public static void PlayVideo(string source)
        {
            if (_monitor != null)
            {
                try
                {
                    _monitor.PlayVideo(source);
                }
                catch(Exception ex)
                {
                    Logging.Error(_subFolder, ex);
                }
            }
        }

        public static void StopVideo()
        {
            if (_monitor != null)
            {
                try
                {
                    _monitor.StopVideo();
                }
                catch(Exception ex)
                {
                    Logging.Error(_subFolder, ex);
                }
            }
        }

        /// <summary>
        /// The directory, interval and extension string pass through unchanged.
        /// </summary>
        public static void PlaySlideShow(string directory, int intervall, string extensions)
        {
            if (_monitor != null)
            {
                try
                {
                    _monitor.PlaySlideShow(directory, intervall, extensions);
                }
                catch (Exception ex)
                {
                    Logging.Error(_subFolder, ex);
                }
            }
        }

        public static void StopSlideShow()
        {
            if (_monitor != null)
            {
                try
                {
                    _monitor.StopSlideShow();
                }
                catch (Exception ex)
                {
                    Logging.Error(_subFolder, ex);
                }
            }
        }

        public static void Show()
        {
            if (_monitor != null)
            {
                try
                {
                    _monitor.Show();
                }
                catch (Exception ex)
                {
                    Logging.Error(_subFolder, ex);
                }
            }
        }

        public static void ShowDialog()
        {
            if (_monitor != null)
            {
                try
                {
                    // The window settings are applied before the dialog is shown.
                    _monitor.WindowStyle = WindowStyle.SingleBorderWindow;
                    _monitor.ResizeMode = ResizeMode.NoResize;
                    _monitor.Topmost = true;
                    _monitor.ShowDialog();
                }
                catch (Exception ex)
                {
                    Logging.Error(_subFolder, ex);
                }
            }
        }

        /// <summary>
        /// The reference is kept after closing; only Initialize replaces it.
        /// </summary>
        public static void Close()
        {
            if (_monitor != null)
            {
                try
                {
                    _monitor.Close();
                }
                catch(Exception ex)
                {
                    Logging.Error(_subFolder, ex);
                }
            }
        }
    }
}
