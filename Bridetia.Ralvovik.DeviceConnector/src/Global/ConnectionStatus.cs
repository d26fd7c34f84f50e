using System.Threading;

namespace Bridetia.Ralvovik.DeviceConnector.Global
{
    /// <summary>
    /// Lets the caller ask to cancel the running terminal command.
    /// </summary>
    public static class ConnectionStatus
    {
        private static int _cancellationRequested;

        public static void RequestCancellation()
        {
            Interlocked.Exchange(ref _cancellationRequested, 1);
        }

        /// <summary>
        /// Reading a request clears it, so the next command starts clean.
        /// </summary>
        public static bool IsCancellationRequested()
        {
            return Interlocked.Exchange(ref _cancellationRequested, 0) == 1;
        }
    }
}
