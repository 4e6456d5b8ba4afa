/*
 * Message-only exception in the ArchReg namespace, built from caller text.
 */
using System;

namespace Intel.DAL.Services.ArchReg
{
    public class ArchRegSetupException : Exception
    {
        public ArchRegSetupException(string message)
            : base(message)
        {
        }
    }
}
