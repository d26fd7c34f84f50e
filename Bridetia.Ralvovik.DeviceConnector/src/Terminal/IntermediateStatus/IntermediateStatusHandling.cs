using System.Threading;

namespace Bridetia.Ralvovik.DeviceConnector.Terminal.IntermediateStatus
{
    /// <summary>
    /// The window runs on its own STA thread with its own dispatcher, so the caller's thread is
    /// never blocked by ShowDialog.
    /// </summary>
    public class IntermediateStatusHandling
    {
        /// <summary>
        /// A lock object used for simple synchronisation
        /// </summary>
        private readonly object _syncObject = new object();

        /// <summary>
        /// Remember the intermediate status window 
        /// </summary> 
        private IntermediateStatusWindow _window;

        /// <summary>
        /// Reference to a thread, where the window will be shown on
        /// </summary>
        private Thread _thread;

        /// <summary>
        /// Set when the window is to be closed before its thread has made it
        /// </summary>
        private bool _closeRequested;

        /// <summary>
        /// Create a new intermediate status handling class
        /// </summary>
        public IntermediateStatusHandling()
        {
            _window = null;
            _thread = null;
        }
       
        /// <summary>
        /// Show or update intermediate status info
        /// </summary>
        /// <param name="text">Text to show</param>
        public void ShowIntermediateStatusInfo(string text)
        {
            // While the thread is alive but the window field is still null, new text is dropped
            // until the window exists.
            lock (_syncObject)
            {
                if (_window == null)
                {
                    if (_thread == null || !_thread.IsAlive)
                    {
                        // A Thread can be started only once, so each showing gets a new one.
                        _thread = new Thread(ShowWindow);
                        _thread.SetApartmentState(ApartmentState.STA);
                        _thread.IsBackground = true;
                        _closeRequested = false;
                        _thread.Start(text);
                    }
                }
                else
                {
                    _window.SetStatusText(text);
                }
            }
        }

        /// <summary>
        /// Close the window if its shown
        /// </summary>
        public void CloseWindow()
        {
            lock (_syncObject)
            {
                if (_window != null)
                {
                    _window.CloseWindow();
                    _window = null;
                    // This waits until ShowDialog has returned on the window thread.
                    _thread.Join();
                }
                else if (_thread != null && _thread.IsAlive)
                {
                    // The window is still being made; its thread ends without showing it.
                    _closeRequested = true;
                }
            }
        }
         
        /// <summary>
        /// Show the managed window
        /// </summary>
        /// <param name="data">If not null, data to show</param>
        private void ShowWindow(object data)
        {
            IntermediateStatusWindow window = new IntermediateStatusWindow();
            window.Initialize();

            if (data != null)
            {
                window.SetStatusText(data as string);
            }

            // The field is assigned under the lock, unless a close came while the window was made.
            lock (_syncObject)
            {
                if (_closeRequested)
                {
                    return;
                }

                _window = window;
            }

            window.ShowDialog();
        }        
    }
}
