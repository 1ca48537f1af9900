/*
 * Message-only exception; tests expect it for wrong leading firmware bytes.
 */
using System;

namespace DORROZO.FirmwareUpdater.Payloader.Core.Exceptions
{
    public class InvalidFirmwareException : Exception
    {
        public InvalidFirmwareException(string message) : base(message)
        {
        }
    }
}
