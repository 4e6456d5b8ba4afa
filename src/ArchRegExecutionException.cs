/*
 * Exception that carries a message plus the failing exception, kept as InnerException.
 */
using System;

namespace Intel.DAL.Services.ArchReg
{
    public class ArchRegExecutionException : Exception
    {
        public ArchRegExecutionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
