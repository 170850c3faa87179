using System;

namespace RalteNex.AMIP.ClientWrapper
{
    /// <summary>
    /// One host/port passed to AMIPAPI.InitServer, with at most one native event listener attached
    /// to it.
    /// </summary>
    class AMIPServer : IDisposable
    {
        #region Members
        string _host = "";
        int _port = 0;
        string _key = "";
        bool _addedEventListener = false;
        bool _isDisposed = false;
        #endregion

        #region Properties
        public string Host { get { return _host; } }
        public int Port { get { return _port; } }
        public string Key { get { return _key; } } 
        #endregion

        /// <summary>
        /// Constructor for the AMIPServer class
        /// </summary>
        /// <param name="host">Hostname to listen/send on</param>
        /// <param name="port">Port to listen on</param>
        public AMIPServer(string host, int port)
        {
            _host = host;
            _port = port;
            _key = BuildKey(_host, _port);
        }

        /// <summary>
        /// Add a new listener to this event
        /// </summary>
        /// <param name="timeout">Time until events considered "timed out" 0 for forever</param>
        /// <param name="events">Type of events to listen for</param>
        /// <param name="failureCount">Number of failures before server considers the connection "dead" and shuts down the connection</param>
        public void AddEventListener(int timeout, Constants.EventFlags events, UInt32 failureCount)
        {
            // Each server allows only one listener. A second call throws AMIPException.
            if (!_addedEventListener)
            {
                Constants.ErrorCode error = AMIPAPI.AddEvtListener(_host, _port, timeout, (uint)events, failureCount);
                if(error != Constants.ErrorCode.AC_ERR_NOERROR)
                {
                   throw new AMIPAPIException(error);
                }
                // Set only after native success, so a failed add can be retried.
                _addedEventListener = true;
            }
            else
            {
                throw new AMIPException(String.Format("Already added listener for server: {0}", _key));
            }
        }

        /// <summary>
        /// Builds the key used in the class AMIPClient to access Dictionary based upon the host and port being used
        /// </summary>
        /// <param name="host">Host</param>
        /// <param name="port">Port</param>
        /// <returns>Key used in other methods of AMIPClient</returns>
        public static String BuildKey(string host, int port)
        {
            // For example, ("localhost", 8000) gives "localhost:8000". The host is used as given.
            return String.Format("{0}:{1}", host, port);
        }

        #region IDisposable Implementation
        public virtual void Dispose(bool disposing)
        {
            
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // The removal result is ignored, so disposing never throws for a native error
                    // code. The finalizer path skips removal.
                    if(_addedEventListener)
                    {
                        AMIPAPI.RemoveEvtListener(_host, _port);
                    }
                }
            }
            _isDisposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~AMIPServer()
        {
            this.Dispose(false);
        } 
        #endregion
    }
}
