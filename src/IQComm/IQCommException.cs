/*
 * An exception type whose only addition to Exception is a 16-bit error code.
 */
using System;

namespace IQComm
{
    public class IQCommException : Exception
    {
        public IQCommException() : base() { }
        public IQCommException(string message) : base(message) { }
        public IQCommException(ushort errCode, string message) : base(message)
        {
            ErrCode = errCode;
        }
        /// <summary>
        /// Public and writable; it stays 0 unless the error-code constructor sets it.
        /// </summary>
        public UInt16 ErrCode;
    }  //end class IQCommException
}
