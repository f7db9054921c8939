using System;
using System.Windows.Threading;
using GardeNo.Utilities;

namespace GardeNo.UI.Utilities
{
    /// <summary>
    /// Closes a window (or anything with a close action) from any thread, by running the close action through its dispatcher.
    /// </summary>
    public class ThreadSafeICloseable : ICloseable
    {
        private readonly Dispatcher _dispatcher;
        private readonly Action _close;

        public ThreadSafeICloseable(Dispatcher dispatcher, Action close)
        {
            ArgumentChecker.CheckNotNull(dispatcher, "dispatcher");
            ArgumentChecker.CheckNotNull(close, "close");
            _dispatcher = dispatcher;
            _close = close;
        }

        public void Close()
        {
            if (_dispatcher.CheckAccess()) _close();
            else _dispatcher.Invoke(_close);
        }
    }
}
