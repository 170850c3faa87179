using System;

namespace RalteNex.AMIP.ClientWrapper
{
    public class Constants
    {

        /// <summary>
        /// Capacity, in characters, of every StringBuilder the wrapper passes to the native API.
        /// </summary>
        internal const int AC_BUFFER_SIZE = 2048;
        internal delegate void AC_MSG_CALLBACK(string msg);
        internal delegate void AC_EVT_CALLBACK(Int32 evt);

        #region Enumerations
        /// <summary>
        /// Enumerator for the different Startmodes of the API
        /// </summary>
        public enum StartMode
        {
            AC_START_ALL = 0,
            AC_START_CLIENT = 1,
            AC_START_SERVER = 2,
            AC_START_NONE = 3
        }

        /// <summary>
        /// Possible error codes of the API
        /// </summary>
        public enum ErrorCode
        {
            /// <summary>
            /// Only this value counts as success anywhere in the wrapper.
            /// </summary>
            AC_ERR_NOERROR = 0,
            AC_ERR_CLIENTISNULL = 1,
            AC_ERR_EXCEPTION = 2,
            AC_ERR_CONNECTIONFAILED = 3,
            AC_ERR_SERVERNOTRUNNING = 4
        }

        /// <summary>
        /// These are combined flags to specify which events and message types to listen to
        /// </summary>
        [Flags]
        public enum EventFlags
        {
            Play = 0x1,
            Pause = 0x2,
            Stop = 0x4,
            Start = 0x8,
            Exit = 0x10,
            Timer = 0x20,
            Msg = 0x40,
            Change = 0x80,
            PlaylistChange = 0x100,
            PlaylistReady = 0x200,
            /// <summary>
            /// 0x39F is every flag except Timer (0x20) and Msg (0x40).
            /// </summary>
            All = 0x39F
        }
        #endregion
    }
}
