/*
 * Exception with a fixed message reporting an MD5 checksum error, created without extra data.
 */
using System;

namespace MixHardware
{
    class ChecksumException : Exception
    {
        public override string Message
        {
            get
            {
                return "MD5 checksum error.";
            }
        }

        public ChecksumException() : base() { }
    }
}
