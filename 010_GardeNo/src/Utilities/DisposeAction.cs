/*
 * Runs a given callback once, either on the first Dispose call or from the finalizer if Dispose
 * was never called, so a using block can end with custom cleanup.
 */
using System;

namespace GardeNo.Utilities
{
    public class DisposeAction : IDisposable
    {
        private bool _disposed;
        private readonly Action _callbackAction;

        public DisposeAction(Action callbackAction)
        {
            ArgumentChecker.CheckNotNull(callbackAction, @"callbackAction");

            _callbackAction = callbackAction;
        }

        ~DisposeAction()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            // The callback runs whether disposing is true or false. It runs before the flag is
            // set, so if it throws, a later Dispose runs it again.
            _callbackAction();

            _disposed = true;
        }
    }
}
