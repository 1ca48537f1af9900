/*
 * Both paths end in Print, which formats the Firmware that Payload returns. Main exits with 0 on
 * success and with 1 on a wrong argument count or on one of the four expected failures, whose
 * message goes to standard error. Any other exception leaves Main unhandled.
 */
using System;
using System.IO;
using System.Linq;
using DORROZO.FirmwareUpdater.Payloader.Core;
using DORROZO.FirmwareUpdater.Payloader.Core.Exceptions;

namespace DORROZO.FirmwareUpdater.Payloader.Example
{
    /// <summary>
    /// Packs a firmware file behind a host file (two arguments) or reads a packed file back (one
    /// argument), and prints the firmware.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                if (args.Length == 2)
                {
                    var firmware = Payload.InjectPayload(args[0], args[1]);
                    // The printed name is rebuilt from Name and Version in the same pattern the
                    // tests expect InjectPayload to write into the current folder, so a change to
                    // that naming must be made here too.
                    Console.WriteLine("Written: DORROZOFirmwareUpdater-{0}-{1}.exe", firmware.Name, firmware.Version);
                    Print(firmware);
                }
                else if (args.Length == 1)
                {
                    Print(new Payload(args[0]).GetFirmware());
                }
                else
                {
                    Console.Error.WriteLine("Usage: Payloader.Example.exe <host file> <firmware file> | <packed file>");
                    return 1;
                }
                return 0;
            }
            catch (Exception e) when (e is FileNotFoundException || e is MissingPayloadException
                || e is InvalidPayloadException || e is InvalidFirmwareException)
            {
                // Only the four types in the filter reach this handler.
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        private static void Print(Firmware firmware)
        {
            Console.WriteLine("Name:     {0}", firmware.Name);
            Console.WriteLine("Version:  {0}", firmware.Version);
            Console.WriteLine("Revision: {0}", firmware.Revision);
            Console.WriteLine("Pagesize: {0}", firmware.Pagesize);
            Console.WriteLine("Checksum: {0}", BitConverter.ToString(firmware.Checksum));
            // Data is a list of byte-array packets. The null-conditional and ?? print 0 for an
            // empty list instead of throwing. With the tests' 40 data bytes, this prints 3
            // packets, the last of 8 bytes.
            Console.WriteLine("Packets:  {0}, the last of {1} bytes", firmware.Data.Count, firmware.Data.LastOrDefault()?.Length ?? 0);
            // Image is null when the firmware has no picture or its picture offset lies outside
            // the firmware.
            Console.WriteLine("Picture:  {0}", firmware.Image == null
                ? "none"
                : string.Format("{0} x {1}", firmware.Image.Width, firmware.Image.Height));
        }
    }
}
