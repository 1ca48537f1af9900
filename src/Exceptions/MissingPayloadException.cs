/*
 * Message-only exception; tests expect it when the trailing bytes are incomplete.
 */
using System;

namespace DORROZO.FirmwareUpdater.Payloader.Core.Exceptions
{
    public class MissingPayloadException : Exception
    {
        public MissingPayloadException(string message) : base(message)
        {
        }
    }
}
