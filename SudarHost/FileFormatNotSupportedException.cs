/*
 * Exception that carries only a caller-supplied message.
 */
using System;

namespace SudarHost
{
    public class FileFormatNotSupportedException : Exception
    {
        public FileFormatNotSupportedException(string message) : base(message)
        {
        }
    }
}
