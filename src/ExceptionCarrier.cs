/*
 * Copies an exception's message, source, stack trace, type name, help link and throwing member
 * name into plain strings held by a serializable class, so no reference to the exception object
 * itself is kept. The constructor walks down the InnerException chain, building one carrier per
 * level. DetailedMessage and ToString walk the same chain back out as text. DNError holds one of
 * these as its inner exception and appends DetailedMessage when it writes the error string for
 * LabVIEW.
 */
using System;
using System.Text;
using System.Resources;
using System.Runtime.InteropServices;

namespace NationalInstruments.LabVIEW
{
    [Serializable]
    public sealed class ExceptionCarrier
    {
        private string m_message;

        private string m_memberName;

        private string m_source;
        
        private string m_stackTrace;
        
        private string m_type;

        private string m_helpLink;

        private ExceptionCarrier m_innerException;
        
        /// <summary>
        /// innerException must not be null, because its members are read directly. Each nested
        /// InnerException gets its own carrier, so a chain of three exceptions yields three linked
        /// carriers.
        /// </summary>
        public ExceptionCarrier(Exception innerException)
        {
            m_message = innerException.Message;
            m_memberName = null;
            m_source = innerException.Source;
            m_stackTrace = innerException.StackTrace;
            m_type = innerException.GetType().ToString();
            m_helpLink = innerException.HelpLink;
            m_innerException = null;
            // TargetSite can be null, and m_memberName then stays null.
            if (innerException.TargetSite != null)
            {
                m_memberName = innerException.TargetSite.Name;
            }
            if (innerException.InnerException != null)
            {
                m_innerException = new ExceptionCarrier(innerException.InnerException);
            }
        }

        /// <summary>
        /// Every field is left null. Type then appends nothing to the text, and Message falls back
        /// to "&lt;no msg&gt;".
        /// </summary>
        public ExceptionCarrier()
        {
            m_message = null;
            m_memberName = null;
            m_source = null;
            m_stackTrace = null;
            m_type = null;
            m_helpLink = null;
            m_innerException = null;
        }

        public String Message
        {
            get
            {
                return m_message;
            }
        }

        /// <summary>
        /// Unlike ToString, this leaves out stack traces. Each nested level is prefixed with a
        /// single tab, not one tab per depth, so A with inner B gives "A: x\n\tInner Exception: B:
        /// y\n".
        /// </summary>
        public String DetailedMessage
        {
            get
            {
                StringBuilder sb = new StringBuilder(1024);
                sb.Append(Type);
                sb.Append(": ");
                if (Message != null)
                {
                    sb.Append(Message);
                }
                else
                {
                    sb.Append("<no msg>");
                }
                sb.Append("\n");
                if (HasInnerException)
                {
                    sb.Append("\tInner Exception: ");
                    sb.Append(InnerException.DetailedMessage);
                }
                return sb.ToString();
            }
        }

        public String MemberName
        {
            get
            {
                return m_memberName;
            }
        }

        public String Source
        {
            get
            {
                return m_source;
            }
        }
        
        public String StackTrace
        {
            get
            {
                return m_stackTrace;
            }
        }
        
        public String Type
        {
            get
            {
                return m_type;
            }
        }
        
        public String HelpLink
        {
            get
            {
                return m_helpLink;
            }
        }
        
        public bool HasInnerException
        {
            get
            {
                return (m_innerException != null);
            }
        }
        
        public ExceptionCarrier InnerException
        {
            get
            {
                return (m_innerException);
            }
        }

        /// <summary>
        /// Uses the same layout as DetailedMessage but adds each level's stack trace on its own
        /// line. A null StackTrace appends nothing, which leaves an empty line.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(1024);
            sb.Append(Type);
            sb.Append(": ");
            if (Message != null)
            {
                sb.Append(Message);
            }
            else
            {
                sb.Append("<no msg>");
            }
            sb.Append("\n");
            sb.Append(StackTrace);
            sb.Append("\n");
            if (HasInnerException)
            {
                sb.Append("\tInner Exception: ");
                sb.Append(InnerException.ToString());
            }
            return sb.ToString();
        }
    }
}
