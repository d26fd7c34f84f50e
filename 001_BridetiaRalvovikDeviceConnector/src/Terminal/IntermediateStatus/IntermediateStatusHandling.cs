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
        /// Create a new intermediate status handling class
        /// </summary>
        public IntermediateStatusHandling()
        {
            _window = null;
            // A Thread can be started only once, so after the window has been closed, Start would
            // throw when it is shown again.
            _thread = new Thread(ShowWindow);
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.IsBackground = true;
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
                    if (!_thread.IsAlive)
                    {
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
            }
        }
         
        /// <summary>
        /// Show the managed window
        /// </summary>
        /// <param name="data">If not null, data to show</param>
        private void ShowWindow(object data)
        {
            // This field is assigned on the window thread without the lock.
            _window = new IntermediateStatusWindow();
            _window.Initialize();

            if (data != null)
            {
                _window.SetStatusText(data as string);
            }

            _window.ShowDialog();
        }        
    }
}
