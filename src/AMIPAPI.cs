using System;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;

namespace RalteNex.AMIP.ClientWrapper
{
    /// <summary>
    /// Direct P/Invoke mappings to the exports named in each EntryPoint. No length is passed with
    /// the StringBuilder out-buffers, so each one must be created with enough capacity before the
    /// call. The callers here use AC_BUFFER_SIZE.
    /// </summary>
    class AMIPAPI
    {
        #region Initialisation
        [DllImport("ac.dll", EntryPoint = "ac_init_client")]
        public static extern Int32 InitClient(String host, Int32 port, Int32 timeout, Int32 dsec, Int32 dcount);

        [DllImport("ac.dll", EntryPoint = "ac_init_server")]
        public static extern Int32 InitServer(String host, Int32 port);

        [DllImport("ac.dll", EntryPoint = "ac_init")]
        public static extern void Init(Constants.StartMode mode);

        [DllImport("ac.dll", EntryPoint = "ac_uninit")]
        public static extern void UnInit();

        [DllImport("ac.dll", EntryPoint = "ac_uninit_client")]
        public static extern void UnInitClient();

        [DllImport("ac.dll", EntryPoint = "ac_stop_server")]
        public static extern void StopServer();

        [DllImport("ac.dll", EntryPoint = "ac_exec")]
        public static extern Constants.ErrorCode Exec(String cmd);

        [DllImport("ac.dll", EntryPoint = "ac_eval")]
        public static extern Constants.ErrorCode Eval(String cmd, StringBuilder result);

        [DllImport("ac.dll", EntryPoint = "ac_format")]
        public static extern Constants.ErrorCode Format(String cmd, StringBuilder result);

        /// <summary>
        /// The native side keeps the callback pointer, so the delegate must stay referenced from
        /// managed code for as long as it may be called.
        /// </summary>
        [DllImport("ac.dll", EntryPoint = "ac_register_msg_callback")]
        public static extern void RegisterMsgCallback(Constants.AC_MSG_CALLBACK callback);

        [DllImport("ac.dll", EntryPoint = "ac_register_evt_callback")]
        public static extern void RegisterEvtCallback(Constants.AC_EVT_CALLBACK callback);

        [DllImport("ac.dll", EntryPoint = "ac_add_event_listener")]
        public static extern Constants.ErrorCode AddEvtListener(String host, Int32 port, Int32 timeout, UInt32 flags, UInt32 fail_count);

        [DllImport("ac.dll", EntryPoint = "ac_remove_event_listener")]
        public static extern Constants.ErrorCode RemoveEvtListener(String host, Int32 port);

        /// <summary>
        /// The return marshals by default as a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport("ac.dll", EntryPoint = "ac_pingServer")]
        public static extern bool PingServer(String host, Int32 port, Int32 timeout);

        [DllImport("ac.dll", EntryPoint = "ac_get_pl")]
        public static extern Constants.ErrorCode GetPlaylist();

        [DllImport("ac.dll", EntryPoint = "ac_get_plsize")]
        public static extern Int32 GetPlaylistSize();

        [DllImport("ac.dll", EntryPoint = "ac_get_title")]
        public static extern Int32 GetTitle(uint index, StringBuilder buffer);

        [DllImport("ac.dll", EntryPoint = "ac_setDestPort")]
        public static extern void SetDestinationPort(Int32 port);

        [DllImport("ac.dll", EntryPoint = "ac_setDestHost")]
        public static extern void SetDestinationHost(String host);

        [DllImport("ac.dll", EntryPoint = "ac_setTimeout")]
        public static extern void SetTimeout(Int32 ms);

        [DllImport("ac.dll", EntryPoint = "ac_setSrcPort")]
        public static extern void SetSourcePort(Int32 port);

        [DllImport("ac.dll", EntryPoint = "ac_setSrcHost")]
        public static extern void SetSourceHost(String host);

        [DllImport("ac.dll", EntryPoint = "ac_getSrcPort")]
        public static extern Int32 GetSourcePort();

        [DllImport("ac.dll", EntryPoint = "ac_getDestPort")]
        public static extern Int32 GetDestinationPort();

        [DllImport("ac.dll", EntryPoint = "ac_getSrcHost")]
        public static extern void GetSourceHost(StringBuilder host);

        [DllImport("ac.dll", EntryPoint = "ac_getDestHost")]
        public static extern void GetDestinationHost(StringBuilder host);

        [DllImport("ac.dll", EntryPoint = "ac_rehash")]
        public static extern void Rehash();

        [DllImport("ac.dll", EntryPoint = "ac_version_major")]
        public static extern Int32 GetMajorVersion();

        [DllImport("ac.dll", EntryPoint = "ac_version_minor")]
        public static extern Int32 GetMinorVersion();
        #endregion
    }

    /// <summary>
    /// MessageReceived and EventReceived are static, so handlers are shared by every instance.
    /// Native callbacks are registered once, when the first server is initialised.
    /// </summary>
    public class AMIPClient : IDisposable
    {
        #region Events
        /// <summary>
        /// Called when a message is received from the API
        /// </summary>
        /// <param name="msg">The message received</param>
        public delegate void AMIPMessage(string msg);

        /// <summary>
        /// Called when an event is received from the API
        /// </summary>
        /// <param name="evt">The event(s) indicated by this flag</param>
        public delegate void AMIPEvent(Constants.EventFlags evt);

        /// <summary>
        /// Add/remove delegates to be called whenever a message is received
        /// </summary>
        public static event AMIPMessage MessageReceived;
        /// <summary>
        /// Add/remove delegates to be called whenever an event is recieved
        /// </summary>
        public static event AMIPEvent EventReceived;          
        #endregion

        #region Members
        bool _isDisposed = false;
        /// <summary>
        /// Refreshed only when PlaylistSize is read. GetTitle checks indexes against this cached
        /// value, so PlaylistSize must be read again after each retrieval.
        /// </summary>
        UInt32 _playlistSize = 0;
        bool _playlistRetrieved = false;
        bool _handlePlaylists = true;

        Dictionary<String, AMIPServer> _servers = new Dictionary<string, AMIPServer>();
        /// <summary>
        /// Serialises GetPlaylist calls made from EventCallBack.
        /// </summary>
        Mutex _playlistMutex = new Mutex(); 
        Constants.AC_EVT_CALLBACK _evtCallback;
        Constants.AC_MSG_CALLBACK _msgCallback;
        #endregion

        #region Properties

        /// <summary>
        /// Has the current playlist been retrieved
        /// </summary>
        public bool PlaylistRetrieved { get { return _playlistRetrieved; } }

        /// <summary>
        /// Gets the major version of the API you are using
        /// </summary>
        public int MajorVersion { get { return AMIPAPI.GetMajorVersion(); } }
        /// <summary>
        /// Gets the minor version of the API you are using
        /// </summary>
        public int MinorVersion { get { return AMIPAPI.GetMinorVersion(); } }
        /// <summary>
        /// Concatenated Major Version . Minor Version
        /// </summary>
        public string Version { get { return String.Format("{0}.{1}", MajorVersion, MinorVersion); } }


        /// <summary>
        /// Set/get the local UDP port for sending
        /// </summary>
        public int SourcePort
        {
            get { return AMIPAPI.GetSourcePort(); }
            set { AMIPAPI.SetSourcePort(value); }
        }

        /// <summary>
        /// Set/get the remote UDP port for sending
        /// </summary>
        public int DestinationPort
        {
            get { return AMIPAPI.GetDestinationPort(); }
            set { AMIPAPI.SetDestinationPort(value); }
        }

        /// <summary>
        /// Set/get the local UDP host for sending
        /// </summary>
        public string SourceHost
        {
            get
            {
                // Capacity of AC_BUFFER_SIZE (2048) characters. Each read builds a fresh buffer
                // and caches nothing.
                StringBuilder sb = new StringBuilder(Constants.AC_BUFFER_SIZE);
                AMIPAPI.GetSourceHost(sb);
                return sb.ToString();
            }
            set { AMIPAPI.SetSourceHost(value); }
        }

        /// <summary>
        /// Set/get the remote UDP host for sending
        /// </summary>
        public string DestinationHost
        {
            get
            {
                StringBuilder sb = new StringBuilder(Constants.AC_BUFFER_SIZE);
                AMIPAPI.GetDestinationHost(sb);
                return sb.ToString();
            }
            set { AMIPAPI.SetDestinationHost(value); }
        }

        /// <summary>
        /// Sets how long we wait before timing out after a send, set to zero to wait forever
        /// </summary>
        public int Timeout { set { AMIPAPI.SetTimeout(value); } }

        /// <summary>
        /// Gets the number of elements in the current playlist
        /// </summary>
        public UInt32 PlaylistSize
        {
            get
            {
                // Under the default unchecked conversion, a negative native result wraps. For
                // example, -1 becomes 4294967295.
                _playlistSize = (uint)AMIPAPI.GetPlaylistSize();
                return _playlistSize;
            }
        }
        #endregion

        /// <summary>
        /// Constructor for the AMIPClient wrapper class.
        /// </summary>
        public AMIPClient(string host, int port, int timeout, int dsec, int dcount, bool handlePlaylists)
        {
            _handlePlaylists = handlePlaylists;
            // The native call returns 1 on success. Any other value throws.
            int result = AMIPAPI.InitClient(host, port, timeout, dsec, dcount);
            if (result != 1)
            {
                throw new AMIPAPIException("Error initialising client!");
            }
        }

        /// <summary>
        /// Destructor for the AMIPClient wrapper class.
        /// </summary>
        ~AMIPClient()
        {
            // Passing false keeps the finalizer from touching _servers or the native API. If the
            // constructor threw, this still runs and does nothing native.
            Dispose(false);
        }

        /// <summary>
        /// Initialise a new server for sending and/or receiving messages
        /// </summary>
        /// <param name="host">Hostname to listen/send on</param>
        /// <param name="port">Port to listen on</param>
        /// <exception cref="AMIPAPIException">Thrown when the host/port failed to initialise</exception>
        /// <exception cref="AMIPException">Thrown if the server and port are already in use</exception>
        public void InitServer(string host, int port)
        {
            AMIPServer server = new AMIPServer(host, port);

            if (_servers.ContainsKey(server.Key))
                throw new AMIPException("Already a server on this host and port!");

            //Go ahead and init the server
            int result = AMIPAPI.InitServer(server.Host, server.Port);
            if (result != 1)
            {
                throw new AMIPAPIException("Error initialising server!");
            }
            // The server is added only after native success, so a failed init leaves no entry
            // behind.
            _servers.Add(server.Key, server);

            //Hook the callbacks, keeping references so the native side never calls a collected delegate
            if (_servers.Count == 1)
            {
                _evtCallback = new Constants.AC_EVT_CALLBACK(EventCallBack);
                _msgCallback = new Constants.AC_MSG_CALLBACK(MessageCallBack);
                AMIPAPI.RegisterEvtCallback(_evtCallback);
                AMIPAPI.RegisterMsgCallback(_msgCallback);

                //Sync the playlist
                if (_handlePlaylists)
                {

                    //See if all of the titles have been resolved first
                    if (Convert.ToInt32(Eval("var_ll")) != Convert.ToInt32(Eval("var_indexed")))
                    {
                        Exec("reindexq");
                    }
                    else
                    {
                        //Playlist fakeout
                        EventCallBack((int)Constants.EventFlags.PlaylistReady);
                    }
                }

            }       
        }

        /// <summary>
        /// Add a new event listener ("initialise" the remote server)
        /// </summary>
        /// <param name="host">Remote host</param>
        /// <param name="port">Remote port</param>
        /// <param name="timeout">Timeout for comms</param>
        /// <param name="events">Events flags for which events to listen for</param>
        /// <param name="failureCount">Number of missed packets before considered timed out</param>
        public void ListenForEvents(string host, int port, int timeout, Constants.EventFlags events, UInt32 failureCount)
        {
            string key = AMIPServer.BuildKey(host, port);
            // With playlist handling on, PlaylistChange and PlaylistReady are always added so
            // EventCallBack can keep the playlist in step. For example, Play (0x1) becomes 0x301,
            // and subscribers receive those flags too.
            if (_handlePlaylists) events = events | Constants.EventFlags.PlaylistChange | Constants.EventFlags.PlaylistReady;
            // InitServer must already have been called with the exact same host string and port.
            if (_servers.ContainsKey(key))
            {
                _servers[key].AddEventListener(timeout, events, failureCount);
            }
            else
            {
                throw new AMIPException("Initialise server before adding an event listener");
            }
        }

        /// <summary>
        /// Add a new event listener ("initialise" the remote server)
        /// </summary>
        /// <param name="host">Remote host</param>
        /// <param name="port">Remote port</param>
        /// <param name="timeout">Timeout for comms</param>
        /// <param name="events">Events flags for which events to listen for</param>
        public void ListenForEvents(string host, int port, int timeout, Constants.EventFlags events)
        {
            // The failure count defaults to 1 missed packet.
            ListenForEvents(host, port, timeout, events, 1);
        }

        /// <summary>
        /// Shutdown the server, call when no longer using this class
        /// </summary>
        public void StopServer()
        {
            AMIPAPI.StopServer();
        }

        /// <summary>
        /// Evaluates a (possibly quite complex) string, see the developer guide for more details
        /// </summary>
        /// <param name="command">Command or variable to evaluate</param>
        /// <returns>A string of the response, throws AMIPAPIException on error</returns>
        public string Eval(string command)
        {
            StringBuilder sb = new StringBuilder(Constants.AC_BUFFER_SIZE);
            Constants.ErrorCode ec = AMIPAPI.Eval(command, sb);
            // Any non-zero ErrorCode becomes an AMIPAPIException whose message is the enum name.
            if (ec != Constants.ErrorCode.AC_ERR_NOERROR)
            {
                throw new AMIPAPIException(ec);
            }

            return sb.ToString();
        }


        /// <summary>
        /// Executes a command on the connected AMIP server to perform a change
        /// </summary>
        /// <param name="command">Command to execute</param>
        public void Exec(string command)
        {
            Constants.ErrorCode error = AMIPAPI.Exec(command);
            if (error != Constants.ErrorCode.AC_ERR_NOERROR)
            {
                throw new AMIPAPIException(error);
            }
        }

        /// <summary>
        /// Formats a string with AMIP values, essentially a wrapper for overly complex eval string
        /// </summary>
        /// <param name="formatSpec">Spec to format with, see 7.1 in the dev guide</param>
        /// <returns></returns>
        public string Format(string formatSpec)
        {
            StringBuilder sb = new StringBuilder(Constants.AC_BUFFER_SIZE);
            Constants.ErrorCode ec = AMIPAPI.Format(formatSpec, sb);
            if (ec != Constants.ErrorCode.AC_ERR_NOERROR)
            {
                throw new AMIPAPIException(ec);
            }

            return sb.ToString();
        }

        /// <summary>
        /// "Pings" a remote server to test if it is "alive" (listening)
        /// </summary>
        /// <param name="host">Remote host</param>
        /// <param name="port">Port being listened on</param>
        /// <param name="timeout">Timeout of the ping</param>
        /// <returns>True if response recieved, false otherwise</returns>
        public bool PingServer(string host, int port, Int32 timeout)
        {
            return AMIPAPI.PingServer(host, port, timeout);
        }

        /// <summary>
        /// Retrieves the current media playlist for indexing
        /// </summary>
        public void GetPlaylist()
        {
            // The flag is cleared before the native call, so a failed retrieval leaves it false.
            // This does not refresh _playlistSize.
            _playlistRetrieved = false;
            Constants.ErrorCode ec = AMIPAPI.GetPlaylist();
            if (ec != Constants.ErrorCode.AC_ERR_NOERROR)
            {
                throw new AMIPAPIException(ec);
            }
            _playlistRetrieved = true;
        }

        /// <summary>
        /// Gets the title of a given element in the current playlist
        /// </summary>
        /// <param name="index">Index of track to get the title of</param>
        /// <returns>Title of the track</returns>
        public string GetTitle(UInt32 index)
        {
            if (!_playlistRetrieved)
                throw new AMIPException("Playlist has not been retrieved!");

            // The bound is the cached size, not the native one. Until PlaylistSize has been read
            // it is 0, so every index is refused.
            if (index < _playlistSize)
            {
                StringBuilder title = new StringBuilder(Constants.AC_BUFFER_SIZE);
                int result = AMIPAPI.GetTitle(index, title);
                // The native call returns 1 on success.
                if (result != 1)
                {
                    throw new AMIPException("Title is NULL or index out of bounds");
                }
                return title.ToString();
            }
            throw new AMIPException("Index is out of bounds of current playlist size, read PlaylistSize again first!");
        }

        /// <summary>
        /// Manually rehash the data, this is required for your loser application to see playlist changes sometimes
        /// </summary>
        public void Rehash()
        {
            AMIPAPI.Rehash();
        }

        /// <summary>
        /// Shutdown the server, call when no longer using this class
        /// This method is replaced with Dispose
        /// </summary>
        public void UnInit()
        {
            // Same as Dispose. A second call does nothing.
            this.Dispose();
        }

        #region IDisposable Implementation

        /// <summary>
        /// To dispose of the managed instances when you are done with them
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Internal callback for AMIP events, calls the external event handlers
        /// </summary>
        /// <param name="evt">Event from the remote server</param>
        private void EventCallBack(Int32 evt)
        {
            Constants.EventFlags evtFlags = ((Constants.EventFlags)evt);

            //Handle any playlist stuff first
            if (_handlePlaylists)
            {
                // Flags can arrive combined. PlaylistChange wins over PlaylistReady when both are
                // set (0x300). In that branch subscribers are not notified at all.
                if ((evtFlags & Constants.EventFlags.PlaylistChange) == Constants.EventFlags.PlaylistChange)
                {
                    try
                    {
                        Exec("reindexq");
                    }
                    catch (AMIPAPIException)
                    {
                        // No exception may escape a native callback; the playlist is still marked stale below.
                    }
                    // Marks the playlist stale so GetTitle refuses until the next PlaylistReady
                    // retrieves it.
                    _playlistRetrieved = false;
                }
                else if ((evtFlags & Constants.EventFlags.PlaylistReady) == Constants.EventFlags.PlaylistReady)
                {
                    _playlistMutex.WaitOne();
                    try
                    {
                        GetPlaylist();
                    }
                    catch (AMIPAPIException)
                    {
                        return;
                    }
                    finally
                    {
                        _playlistMutex.ReleaseMutex();
                    }

                    // Subscribers hear about PlaylistReady only after GetPlaylist has succeeded.
                    // If it fails, the mutex is still released, the playlist stays unretrieved and
                    // EventReceived is not raised.
                    if (EventReceived != null)
                        EventReceived(evtFlags);
                }
                else
                {
                    if (EventReceived != null)
                        EventReceived(evtFlags);
                }
            }
            else
            {
                if (EventReceived != null)
                    EventReceived(evtFlags);
            }

        }

        /// <summary>
        /// Internal callback for AMIP messages, call the external event handlers
        /// </summary>
        /// <param name="msg">Message from the remote server</param>
        private void MessageCallBack(string msg)
        {
            if (MessageReceived != null)
                MessageReceived(msg);
        }

        // Protected implementation of Dispose pattern. 
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // Dispose of managed servers first, AMIPServer will dispose of any listeners
                    foreach (AMIPServer server in _servers.Values)
                    {
                        if (server != null)
                            server.Dispose();
                    }

                    //Shutdown the thread and delete the client
                    AMIPAPI.UnInit();
                }
            }
            _isDisposed = true;
        }
        #endregion

    }
}
