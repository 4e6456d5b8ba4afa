/*
 * Message-only exception declared in the ArchReg namespace, carrying caller text.
 */
using System;

namespace Intel.DAL.Services.ArchReg
{
    public class InvalidArchRegException : Exception
    {
        public InvalidArchRegException(string message)
            : base(message)
        {
        }
    }
}
