/*
 * Defines the wrapper's exception hierarchy: AMIPAPIException derives from AMIPException, so a
 * handler catching the base type also receives errors that carry a native error code.
 */
using System;

namespace RalteNex.AMIP.ClientWrapper
{
    public class AMIPException : Exception
    {
        public AMIPException()
            : base()
        {
        }

        public AMIPException(String message)
            : base(message)
        {
        }

        public AMIPException(String message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class AMIPAPIException : AMIPException
    {
        public AMIPAPIException()
            : base()
        {
        }

        public AMIPAPIException(String message)
            : base(message)
        {
        }

        public AMIPAPIException(String message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// The message is the enum member's name, such as AC_ERR_CONNECTIONFAILED; a code with no
        /// named member becomes its number as text.
        /// </summary>
        public AMIPAPIException(Constants.ErrorCode ec)
            : base(ec.ToString())
        {
        }

        public AMIPAPIException(Constants.ErrorCode ec, Exception innerException)
            : base(ec.ToString(), innerException)
        {
        }
    }
}
