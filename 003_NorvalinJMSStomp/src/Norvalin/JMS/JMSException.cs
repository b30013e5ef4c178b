/*
 * Extends Exception with an optional error code and a settable linked exception, and chooses the
 * text that Message reports from these.
 */
using Norvalin.Chai;
using System;

namespace Norvalin.JMS
{
    public class JMSException : Exception
    {
        private readonly string _simplifiedMessage;
        private readonly string _errorCode;
        private Exception _linkedException;

        public JMSException(String reason, String errorCode) : base(reason)
        {
            this._simplifiedMessage = reason;
            this._errorCode = errorCode;
            this._linkedException = null;
        }

        public JMSException(String reason) 
            : base(reason)
        {
            this._errorCode = null;
            this._linkedException = null;
        }

        public String ErrorCode
        {
            get
            {
                return _errorCode;
            }
        }

        public Exception LinkedException
        {
            get
            {
                return _linkedException;
            }
            set
            {
                this._linkedException = value;
            }
        }

        public override string Message
        {
            get
            {
                // Only the two-argument constructor sets the simplified message. So new
                // JMSException("x") with LinkedException e reports e.Message, while new
                // JMSException("x", code) reports "x" either way. Without either, base.Message is
                // used.
                if (_simplifiedMessage != null)
                {
                    return _simplifiedMessage;
                }
                else if (_linkedException != null)
                {
                    return _linkedException.Message;
                }
                else
                {
                    return base.Message;
                }
            }
        }
    }
}
