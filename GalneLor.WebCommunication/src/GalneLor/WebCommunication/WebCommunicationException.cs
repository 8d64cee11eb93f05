/*
 * An exception for web communication failures, optionally carrying an HTTP status code with its
 * message and inner exception.
 */
using GalneLor.Common;
using System;

namespace GalneLor.WebCommunication
{
    public class WebCommunicationException : DOWException
    {
		/// <summary>
		/// Left at 0 by the two constructors without httpCode.
		/// </summary>
		public int HttpCode { get; private set; }

        public WebCommunicationException(string msg, int httpCode, Exception e)
            : base(msg, e)
        {
			HttpCode = httpCode;
        }

        public WebCommunicationException(string msg, Exception e)
            : base(msg, e)
        { }

        public WebCommunicationException(string msg) : base(msg) { }
    }
}
