/*
 * Runs a background listening thread that calls the derived OnProcessRequest over and over until
 * the server state returns to stopped. Start launches the thread only from the stopped state, and
 * Stop and Dispose both set the state back, so the loop ends once the current request returns. The
 * disposed flag makes the dispose work run once, whether it comes from Dispose or from the
 * finalizer.
 */
using System;
using System.Threading;

namespace nsLanneVel
{
    /// <summary>
    /// Summary description for BaseServer.
    /// </summary>
    internal abstract class BaseServer : IDisposable
    {
        protected internal abstract void OnProcessRequest();

        internal void Start()
        {
            if (_serverState == _stoppedState)
            {
                _serverState = _startedState;
                _listenThread = new Thread(new ThreadStart(OnListen));
                // A background thread does not keep the process alive at exit.
                _listenThread.IsBackground = true;
                _listenThread.Start();
            }
        }

        internal void Stop()
        {
            // Dispose runs its work only once, so a stop after a restart clears the state here.
            _serverState = _stoppedState;
            Dispose();
        }

        private void OnListen()
        {
            while (_serverState != _stoppedState)
                OnProcessRequest();
        }

        protected internal virtual void Dispose(bool disposing)
        {
            _serverState = _stoppedState;
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        ~BaseServer()
        {
            if (!_disposed)
            {
                _disposed = true;
                Dispose(false);
            }
        }

        private Thread _listenThread;
        private const int _stoppedState = 0;
        private const int _startedState = 1;
        private int _serverState = _stoppedState;

        private bool _disposed = false;
    }
}
