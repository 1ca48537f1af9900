/*
 * Message-only exception; tests expect it for packed hosts or wrong markers.
 */
using System;

namespace DORROZO.FirmwareUpdater.Payloader.Core.Exceptions
{
    public class InvalidPayloadException : Exception
    {
        public InvalidPayloadException(string message) : base(message)
        {
        }
    }
}
