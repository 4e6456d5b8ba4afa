/*
 * Message-only exception in the ArchReg namespace, reported by type name.
 */
using System;

namespace Intel.DAL.Services.ArchReg
{
    public class MissingArchRegException : Exception
    {
        public MissingArchRegException(string message)
            : base(message)
        {
        }
    }
}
