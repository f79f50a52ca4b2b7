using System;
using System.Text;
using System.Resources;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace NationalInstruments.LabVIEW
{
    /// <summary>
    /// This exception class (DNError) extends from ApplicationException which extends from Exception
    /// This class is intended to chain exceptions
    /// .Net exceptions cannot be moved to another AppDomain
    /// LabVIEW is an application we wish to isolate from the .Net exceptions in a different, flat environment where they can be handled without problems
    /// The internal exception is recreated as an attribute of the DNException, and the Message is copied.
    /// <see cref="Exception"/>
    /// </summary>
    [Serializable]
    public sealed class DNError : System.ApplicationException
    {
        private int m_err;
        private string m_message;
        private ExceptionCarrier m_innerException;

        /// <summary>
        /// Rebuilds the error on the receiving side. The three keys must match those GetObjectData
        /// writes, and the base constructor restores the Exception fields first.
        /// </summary>
        public DNError(SerializationInfo info, StreamingContext context) : base(info, context) 
        {
            m_err = info.GetInt32("m_err");
            m_message = info.GetString("m_message");
            // A null carrier is written as null and read back as null, so HasInnerException
            // survives the crossing.
            m_innerException = (ExceptionCarrier)info.GetValue("m_innerException", typeof(ExceptionCarrier));
        }

        /// <summary>
        /// Constructor for 1171 and other explicit errors with stack trace
        /// </summary>
        /// <param name="err">Error code to push to LabVIEW clusters</param>
        /// <param name="errMsg">Error message to push to LabVIEW clusters</param>
        /// <param name="inner">Internal exception</param>
        public DNError(int err, String errMsg, Exception inner)
            : base(".NET Exception")
        {
            m_err = err;
            m_message = errMsg;
            // The inner exception is held through an ExceptionCarrier. The base is given only the
            // fixed text ".NET Exception", so the base InnerException stays null.
            m_innerException = new ExceptionCarrier(inner);

        }

        /// <summary>
        /// Constructor for 1171 and other explicit errors without stack trace
        /// </summary>
        /// <param name="err">Error code to push to LabVIEW clusters</param>
        /// <param name="errMsg">Error message to push to LabVIEW clusters</param>
        public DNError(int err, String errMsg)
            : base(".NET Exception")
        {
            m_err = err;
            m_message = errMsg;
            // No carrier here, so HasInnerException is false and ExtractErrorMsg adds no detail
            // line.
            m_innerException = null;

        }

        /// <summary>
        /// Constructor for other automatic error number raising without message and with stack trace
        /// </summary>
        /// <param name="err">Error code to push to LabVIEW clusters</param>
        /// <param name="inner">Internal exception</param>
        public DNError(int err, Exception inner)
            : base(".NET Exception")
        {
            m_err = err;
            // An empty message rather than null, so ExtractErrorMsg starts directly with the inner
            // detail and writes no leading newline.
            m_message = "";
            m_innerException = new ExceptionCarrier(inner);
        }

        /// <summary>
        /// Constructor for other automatic error number raising without either message or stack trace
        /// </summary>
        /// <param name="err">Error code to push to LabVIEW clusters</param>
        public DNError(int err)
            : base(".NET Exception")
        {
            m_err = err;
            m_message = "";
            m_innerException = null;
        }

        /// <summary>
        /// Constructor for others with default error number and custom message and stack trace
        /// </summary>
        /// <param name="errMsg">Error message to push to LabVIEW clusters</param>
        /// <param name="inner">Internal exception</param>
        public DNError(String errMsg, Exception inner)
            : base(".NET Exception")
        {
            // 1172 is the code used whenever no code is given, in this constructor and the next
            // two.
            m_err = 1172;
            m_message = errMsg;
            m_innerException = new ExceptionCarrier(inner);

        }

        /// <summary>
        /// Constructor for others with default error number and stack trace but no custom message
        /// </summary>
        /// <param name="inner">Internal exception</param>
        public DNError(Exception inner)
            : base(".NET Exception")
        {
            m_err = 1172;
            m_message = "";
            m_innerException = new ExceptionCarrier(inner);

        }

        /// <summary>
        /// Constructor for others with all defaults, including no stack trace
        /// </summary>
        public DNError()
            : base(".NET Exception")
        {
            m_err = 1172;
            m_message = "";
            m_innerException = null;

        }

        /// <summary>
        /// Message content is used to push to LabVIEW's message port
        /// </summary>
        public override string Message
        {
            // Overrides Exception.Message, so callers never see the fixed base text ".NET
            // Exception". The value is null if a null errMsg was passed.
            get
            {
                return (m_message);
            }
        }

        /// <summary>
        /// Error code content is used to push to LabVIEW's error port
        /// </summary>
        public int ErrorCode
        {
            get
            {
                return (m_err);
            }
        }

        /// <summary>
        /// Whether an internal exception was carried along
        /// </summary>
        public bool HasInnerException
        {
            get
            {
                return (m_innerException != null);
            }
        }

        /// <summary>
        /// Internal exception, held as an ExceptionCarrier
        /// </summary>
        public ExceptionCarrier InnerException
        {
            get
            {
                return (m_innerException);
            }
        }

        /// <summary>
        /// Needed for the serialization and deserialization to cross Appdomains.
        /// Due to the granularity of deserialized Exceptions
        /// all internal values are required to be serialized, not just m_err 
        /// and m_message
        /// </summary>
        /// <param name="info"/>
        /// <param name="context"/>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {

            // extra fields needed for deserialization
            base.GetObjectData(info, context);

            // The serialization constructor reads these key names back. Renaming one here without
            // renaming it there breaks deserialization.
            info.AddValue("m_err", m_err);
            info.AddValue("m_message", m_message);
            info.AddValue("m_innerException", m_innerException, typeof(ExceptionCarrier));
        }

        /// <summary>
        /// The DNError for any exception: the DNError itself, the inner exception of a
        /// TargetInvocationException, else a new DNError carrying the exception
        /// </summary>
        /// <param name="e">The exception caught at the LabVIEW boundary</param>
        public static DNError DNErrorFromException(Exception e)
        {
            // An exception that is already a DNError comes back unchanged. It keeps its code and
            // message instead of being rewrapped with 1172.
            DNError err = e as DNError;
            if (err != null)
            {
                return (err);
            }
            // Reflection invocation wraps the callee's exception, so unwrapping it, recursively
            // for nested wrappers, reports the real error. With no inner exception, the wrapper
            // itself is carried.
            if (e is System.Reflection.TargetInvocationException && e.InnerException != null)
            {
                return (DNErrorFromException(e.InnerException));
            }
            return (new DNError(e));
        }

        /// <summary>
        /// Puts the message, with the internal exception's detailed message, into a new LabVIEW string handle
        /// </summary>
        /// <param name="err">The error to report</param>
        /// <param name="errStrOut">Where the new handle goes; may be null</param>
        /// <returns>The error code</returns>
        public static unsafe int ExtractErrorMsg(DNError err, LStr*** errStrOut)
        {
            if (errStrOut != null)
            {
                // A null message gives an empty builder, so only the inner detail is written.
                StringBuilder sb = new StringBuilder(err.Message);
                if (err.HasInnerException)
                {
                    // The newline goes only between two non-empty parts. For example, message
                    // "Bad" with detail "X" gives "Bad\nX".
                    if (sb.Length > 0)
                    {
                        sb.Append("\n");
                    }
                    sb.Append(err.InnerException.DetailedMessage);
                }
                *errStrOut = LVConvert.ToLStr(sb.ToString(), null);
            }
            // The code is returned even when errStrOut is null and no string is made.
            return (err.ErrorCode);
        }

        override public String ToString()
        {

            StringBuilder sb;

            // ToString() expression is the same whether or not innerException is null
            // This is to assist debugging
            String message = this.Message;
            // 1024 is only a starting capacity; longer text grows the builder.
            sb = new StringBuilder(1024);
            sb.Append("DNError: ");
            if (message != null)
            {
                sb.Append(message);
            }
            else
            {
                // Covers a null message passed to one of the errMsg constructors.
                sb.Append("<no msg>");
            }
            sb.Append(" (");
            sb.Append(this.ErrorCode);
            sb.Append("). ");
            if (this.InnerException != null)
            {
                sb.Append(this.InnerException.ToString());
            }

            return (sb.ToString());
        }
    }

}
