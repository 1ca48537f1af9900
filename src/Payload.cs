/*
 * Appends a firmware file to a host file and reads it back out. InjectPayload writes the host
 * bytes, a start marker byte, the firmware, its 4-byte length and a 3-byte identifier to a
 * temporary file. It then parses that file through GetFirmware before moving it to its final name.
 * GetFirmware works backwards from the end of the file (identifier, length, start marker) to cut
 * out the firmware, and extractFirmware parses its fixed header into a Firmware. The constructor
 * only checks that the file exists, and each GetFirmware call reads the whole file again.
 */
using System;
using System.IO;
using System.Text;
using DORROZO.FirmwareUpdater.Payloader.Core.Exceptions;

namespace DORROZO.FirmwareUpdater.Payloader.Core
{
    public class Payload
    {
        /// <summary>
        /// Trailer identifier; a payload is found only when these are the very last bytes of the
        /// file.
        /// </summary>
        private static readonly byte[] PAYLOAD_IDENTIFIER = new byte[3] {72, 101, 87};
        /// <summary>
        /// Marker byte written just before the firmware and checked again in getPayloadBytes.
        /// </summary>
        private static readonly byte PAYLOAD_START = 26;

        public string AssemblyFilePath { get; private set; }

        public Payload(string assemblyFilePath)
        {
            AssemblyFilePath = assemblyFilePath;
            if (!File.Exists(AssemblyFilePath)) 
                throw new FileNotFoundException();
        }

        public Firmware GetFirmware()
        {
            var fileBytes = File.ReadAllBytes(AssemblyFilePath);
            if (!PayloadExists(fileBytes)) 
                throw new MissingPayloadException("Payload fehlt oder Identifier stimmt nicht überein");
            var length = getPayloadLength(fileBytes);
            var firmware = getPayloadBytes(fileBytes, length);
            return extractFirmware(firmware);
        }

        /// <summary>
        /// Looks only at the last PAYLOAD_IDENTIFIER.Length bytes; it is static so InjectPayload
        /// can refuse a host that already carries a payload.
        /// </summary>
        private static bool PayloadExists(byte[] buffer)
        {
            var id = new byte[PAYLOAD_IDENTIFIER.Length];
            Array.Copy(buffer, buffer.Length - PAYLOAD_IDENTIFIER.Length, id, 0, PAYLOAD_IDENTIFIER.Length);
            return arraysEqual(PAYLOAD_IDENTIFIER, id);
        }

        /// <summary>
        /// The length sits in the 4 bytes just before the identifier, in BitConverter's byte order,
        /// as InjectPayload writes it. Example: in a 100-byte file it is bytes 93 to 96.
        /// </summary>
        private int getPayloadLength(byte[] buffer)
        {
            var lengthBytes = new byte[4];
            var start = buffer.Length - 4 - PAYLOAD_IDENTIFIER.Length;
            Array.Copy(buffer, start, lengthBytes, 0, 4);
            return BitConverter.ToInt32(lengthBytes,0 );
        }

        /// <summary>
        /// The firmware ends where the length field begins. Example: a 1000-byte file with
        /// payloadLength 200 gives start 793, and byte 792 must equal PAYLOAD_START.
        /// </summary>
        private byte[] getPayloadBytes(byte[] buffer, int payloadLength)
        {
            var firmware = new byte[payloadLength];
            var start = buffer.Length - 4 - PAYLOAD_IDENTIFIER.Length - payloadLength;
            var pStart = buffer[start - 1];
            if (pStart != PAYLOAD_START) 
                throw new InvalidPayloadException(string.Format("Ungültiges Zeichen: PAYLOAD_START ({0})", pStart.ToString()));
            Array.Copy(buffer, start, firmware, 0, payloadLength);
            return firmware;
        }

        /// <summary>
        /// Header layout: bytes 0 and 1 must be 0x4a 0x4b, and name and version are 16 ASCII bytes
        /// at 0x02 and 0x12. Revision is at 0x24, data length at 0x26, image offset and length at
        /// 0x2A and 0x2E, page size at 0x32, and a 16-byte checksum at 0x70.
        /// </summary>
        private Firmware extractFirmware(byte[] firmwareBytes)
        {
            var encoding = new ASCIIEncoding();
            if (firmwareBytes[0] != 0x4a || firmwareBytes[1] != 0x4b) 
                throw new InvalidFirmwareException(
                    string.Format("Unerwartete Bytes am Anfang der Firmware: {0} - {1} (erwartet wurde 'JK')",
                    firmwareBytes[0].ToString(), firmwareBytes[1].ToString()));
            // Trim('\0') below removes NUL padding from both ends of these fixed 16-byte fields.
            var firmwareName = encoding.GetString(firmwareBytes, 0x02, 0x10);
            var firmwareVersion = encoding.GetString(firmwareBytes, 0x12, 0x10);
            var firmwareLen = BitConverter.ToInt32(new[] {
                firmwareBytes[0x26],
                firmwareBytes[0x27],
                firmwareBytes[0x28],
                firmwareBytes[0x29]}, 0);
            var firmwareData = new byte[firmwareLen];
            // The data is taken from 0x80 onward, so the length at 0x26 counts only the data and
            // not the header.
            Array.Copy(firmwareBytes, 0x80, firmwareData, 0, firmwareLen);

            // The data is handed out as 16-byte packages; splitArray makes the last one shorter
            // when needed.
            var packages = splitArray(firmwareData, 0x10);
            // A missing or unreadable image gives null instead of failing the whole parse.
            var image = getImage(firmwareBytes);
            var firmwareRevision = BitConverter.ToInt16(new[] { firmwareBytes[0x24], firmwareBytes[0x25] }, 0);
            var firmwarePagesize = BitConverter.ToInt16(new[] { firmwareBytes[0x32], firmwareBytes[0x33] }, 0);
            // A stored page size of 0 is replaced by 0x100 (256).
            if (firmwarePagesize == 0) firmwarePagesize = 0x100;
            var firmwareChecksum = new byte[0x10];
            Array.Copy(firmwareBytes, 0x70, firmwareChecksum, 0, 0x10);
            var sb = new StringBuilder();
            for (var i = 0; i < packages.Count; i++)
            {
                sb.Append(string.Format("{0}package: {1}:   ", Environment.NewLine, i.ToString()));
                foreach (var p in packages[i])
                    sb.AppendFormat("{0:x2}", p).Append(" ");
            }

            var firmware = new Firmware
            {
                Name = firmwareName.Trim('\0'),
                Version = firmwareVersion.Trim('\0'),
                Revision = firmwareRevision,
                Pagesize = firmwarePagesize,
                Checksum = firmwareChecksum,
                Data = packages,
                Image = image
            };
            return firmware;
        }

        /// <summary>
        /// Example: 40 bytes with length 16 give count 2, raised to 3, so the packets are 16, 16
        /// and 8 bytes. An empty input gives an empty list.
        /// </summary>
        private System.Collections.Generic.List<byte[]> splitArray(byte[] arrayIn, int length)
        {
            // When the length divides evenly, no short tail packet is needed.
            var dividesEvenly = (arrayIn.Length % length) == 0;

            var count = arrayIn.Length / length;
            if (!dividesEvenly)
                count++;
            var array = new System.Collections.Generic.List<byte[]>();
            for (var i = 0; i < count; i++)
            {
                var packetLength = length;
                if (!dividesEvenly && i == (count - 1))
                    packetLength = arrayIn.Length % length;

                var newArray = new byte[packetLength];
                Array.Copy(arrayIn, (i * length), newArray, 0, packetLength);
                array.Add(newArray);

            }
            return array;
        }

        /// <summary>
        /// Two null arrays or the same reference count as equal. A single null or different lengths
        /// are unequal; otherwise bytes are compared one by one.
        /// </summary>
        private static bool arraysEqual(byte[] a1, byte[] a2)
        {
            if (a1 == a2)
                return true;

            if (a1 == null || a2 == null)
                return false;

            if (a1.Length != a2.Length)
                return false;

            var comparer =
                System.Collections.Generic.EqualityComparer<byte>.Default;
            for (var i = 0; i < a1.Length; i++)
            {
                if (!comparer.Equals(a1[i], a2[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Image offset and length come from header bytes 42–45 and 46–49 and point into the
        /// firmware bytes, not the host file. Any exception, such as offsets out of range,
        /// non-image data or a non-Bitmap image, yields null.
        /// </summary>
        private System.Drawing.Bitmap getImage(byte[] firmware)
        {
            try
            {
                var imageStart = BitConverter.ToInt32(new[] { firmware[42], firmware[43], firmware[44], firmware[45] }, 0);
                var imageLength = BitConverter.ToInt32(new[] { firmware[46], firmware[47], firmware[48], firmware[49] }, 0);
                byte[] imageArray = new byte[imageLength];
                Array.Copy(firmware, imageStart, imageArray, 0, imageLength);
                // GDI+ reads from the stream for as long as the Bitmap lives, so it is not disposed
                // here. Image.FromStream rejects bad data at once, where Mono's Bitmap(Stream)
                // would return a Bitmap that fails only when it is used.
                var ms = new MemoryStream(imageArray);
                return (System.Drawing.Bitmap)System.Drawing.Image.FromStream(ms);
            }
            catch (Exception)
            {
                return null;
            }
        }

        #region static
        /// <summary>
        /// The host must not already end with the identifier, and the firmware file must start with
        /// 0x4a 0x4b. The result is written to hostFile plus ".tmp", after deleting any old one.
        /// </summary>
        public static Firmware InjectPayload(string hostFile, string payloadFile)
        {
            if (!File.Exists(hostFile))
                throw new FileNotFoundException("Host File");
            if (!File.Exists(payloadFile))
                throw new FileNotFoundException("Payload File");

            var hostBytes = File.ReadAllBytes(hostFile);
            var payloadBytesAsCode = File.ReadAllBytes(payloadFile);

            if (Payload.PayloadExists(hostBytes))
                throw new InvalidPayloadException("Payload existiert bereits");
            
            if (payloadBytesAsCode.Length < 2 || payloadBytesAsCode[0] != 0x4a || payloadBytesAsCode[1] != 0x4b)
                throw new InvalidFirmwareException(string.Format("Die Datei '{0}' ist keine gültige Firmwaredatei", payloadFile));

            var destFile = hostFile + ".tmp";

            if (File.Exists(destFile))
                File.Delete(destFile);


            // The write order must match the layout GetFirmware reads backwards from the end:
            // marker, firmware, 4-byte length, identifier.
            using (var fsHost = new FileStream(destFile, FileMode.CreateNew))
            {
                fsHost.Write(hostBytes, 0, hostBytes.Length);
                fsHost.Write(new[] { PAYLOAD_START }, 0, 1);
                fsHost.Write(payloadBytesAsCode, 0, payloadBytesAsCode.Length);
                var blob = BitConverter.GetBytes(payloadBytesAsCode.Length);
                fsHost.Write(blob, 0, blob.Length);
                fsHost.Write(PAYLOAD_IDENTIFIER, 0, PAYLOAD_IDENTIFIER.Length);
            }

            // Reading the temp file back checks the trailer and header just written. It also
            // supplies the name and version for the output file.
            var firmware = new Payload(destFile).GetFirmware();

            // Name and Version come straight from the firmware header, so they decide the output
            // file name.
            var outfile = string.Format("DORROZOFirmwareUpdater-{0}-{1}.exe", firmware.Name, firmware.Version);
            // The target is deleted first because File.Move throws if the destination already
            // exists.
            if (File.Exists(outfile))
                File.Delete(outfile);

            // The output ends up in the current working directory, wherever the host file was.
            File.Move(destFile, Path.Combine(Directory.GetCurrentDirectory(), outfile));

            return firmware;
        }
        #endregion
    }
}
