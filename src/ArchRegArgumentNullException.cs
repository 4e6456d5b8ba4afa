/*
 * Message-only exception in the ArchReg namespace, which the example host's catch filter takes.
 */
using System;

namespace Intel.DAL.Services.ArchReg
{
    public class ArchRegArgumentNullException : Exception
    {
        public ArchRegArgumentNullException(string message)
            : base(message)
        {
        }
    }
}
