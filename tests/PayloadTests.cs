/*
 * Xunit tests check Payload.InjectPayload and Payload.GetFirmware against files written into a
 * temporary folder. FirmwareBytes lays out a firmware header at fixed offsets. PackedBytes wraps
 * that firmware as a packed file, and Read writes the packed bytes and parses them. The expected
 * packed format is defined only by these two helpers, so a format change must be mirrored in them.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using DORROZO.FirmwareUpdater.Payloader.Core.Exceptions;
using Xunit;

namespace DORROZO.FirmwareUpdater.Payloader.Core.Tests
{
    /// <summary>
    /// InjectPayload writes into the current folder, so these tests stay in one class and never
    /// run in parallel with each other. Host, firmware and packed files are built byte by byte.
    /// </summary>
    public class PayloadTests : IDisposable
    {
        private static readonly byte[] Host = { 0x4d, 0x5a, 0x90, 0x00 };
        /// <summary>
        /// 40 bytes, 1 to 40, so the packet split and reassembly can be checked value by value.
        /// </summary>
        private static readonly byte[] Data = Enumerable.Range(1, 40).Select(i => (byte)i).ToArray();
        /// <summary>
        /// Sixteen distinct bytes, so a checksum read from the wrong offset fails the comparison.
        /// </summary>
        private static readonly byte[] Checksum = Enumerable.Range(0xa0, 16).Select(i => (byte)i).ToArray();

        /// <summary>
        /// Xunit makes a new instance for each test, so each test gets its own random folder.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose()
        {
            // A recursive delete removes everything Write created. InjectPayload writes to the
            // current folder instead, so that test deletes its own output.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The picture follows the data, at 0xA8; imageStart may point elsewhere.
        /// </summary>
        private static byte[] FirmwareBytes(short pagesize, byte[] image, int imageStart)
        {
            // The header takes 0x80 bytes, followed by data and then the picture. With an empty
            // picture the array is 0x80 + 40 = 0xA8 bytes, which is where a picture starts.
            var firmware = new byte[0x80 + Data.Length + image.Length];
            firmware[0] = 0x4a;
            firmware[1] = 0x4b;
            // The strings are copied without a terminator. The rest of each field stays zero from
            // the array allocation.
            Encoding.ASCII.GetBytes("Board").CopyTo(firmware, 0x02);
            Encoding.ASCII.GetBytes("1.2.3").CopyTo(firmware, 0x12);
            // Revision and pagesize are shorts. Data length, picture offset and picture length are
            // ints. All are in BitConverter's machine byte order.
            BitConverter.GetBytes((short)7).CopyTo(firmware, 0x24);
            BitConverter.GetBytes(Data.Length).CopyTo(firmware, 0x26);
            // The offset is written as given, independent of where the picture bytes really go, so
            // a test can point it outside the firmware.
            BitConverter.GetBytes(imageStart).CopyTo(firmware, 0x2a);
            BitConverter.GetBytes(image.Length).CopyTo(firmware, 0x2e);
            BitConverter.GetBytes(pagesize).CopyTo(firmware, 0x32);
            Checksum.CopyTo(firmware, 0x70);
            Data.CopyTo(firmware, 0x80);
            image.CopyTo(firmware, 0x80 + Data.Length);
            return firmware;
        }

        private static byte[] PackedBytes(byte marker, byte[] firmware)
        {
            using (var ms = new MemoryStream())
            {
                // The layout is host bytes, one marker byte, the firmware, the firmware length as
                // a 4-byte int, and three closing bytes.
                ms.Write(Host, 0, Host.Length);
                ms.WriteByte(marker);
                ms.Write(firmware, 0, firmware.Length);
                ms.Write(BitConverter.GetBytes(firmware.Length), 0, 4);
                ms.Write(new byte[] { 72, 101, 87 }, 0, 3);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// A real PNG, so GetFirmware can decode it and the test can compare its size.
        /// </summary>
        private static byte[] Png(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        private string Write(string name, byte[] bytes)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        private Firmware Read(byte[] packed)
        {
            // Every call reuses the name packed.exe, overwriting the previous file in this test's
            // folder.
            return new Payload(Write("packed.exe", packed)).GetFirmware();
        }

        [Fact]
        public void InjectPayloadPacksFirmwareBehindHostIntoCurrentFolder()
        {
            var firmwareBytes = FirmwareBytes(512, new byte[0], 0);
            // The output lands in the current directory, outside the temporary folder, so finally
            // removes it even when an assertion fails.
            var outfile = Path.Combine(Directory.GetCurrentDirectory(), "DORROZOFirmwareUpdater-Board-1.2.3.exe");
            try
            {
                var firmware = Payload.InjectPayload(Write("host.exe", Host), Write("firmware.bin", firmwareBytes));

                // The output must equal the helper's layout byte for byte, with marker 26.
                Assert.Equal(PackedBytes(26, firmwareBytes), File.ReadAllBytes(outfile));
                Assert.Equal("Board", firmware.Name);
                Assert.Equal("1.2.3", firmware.Version);
                // A picture length of 0 yields no Image.
                Assert.Null(firmware.Image);
            }
            finally
            {
                File.Delete(outfile);
            }
        }

        [Fact]
        public void InjectPayloadRejectsPackedHostFirmwareWithoutJKAndMissingFiles()
        {
            var firmwareBytes = FirmwareBytes(512, new byte[0], 0);
            var hostFile = Write("host.exe", Host);
            var firmwareFile = Write("firmware.bin", firmwareBytes);

            // A host that is already packed is refused.
            Assert.Throws<InvalidPayloadException>(() =>
                Payload.InjectPayload(Write("packed.exe", PackedBytes(26, firmwareBytes)), firmwareFile));
            // Two bytes whose second byte differs from the header's are rejected as firmware.
            Assert.Throws<InvalidFirmwareException>(() => Payload.InjectPayload(hostFile, Write("plain.bin", new byte[] { 0x4a, 0x4c })));
            Assert.Throws<FileNotFoundException>(() => Payload.InjectPayload(Path.Combine(folder, "none.exe"), firmwareFile));
            Assert.Throws<FileNotFoundException>(() => Payload.InjectPayload(hostFile, Path.Combine(folder, "none.bin")));
        }

        [Fact]
        public void GetFirmwareReadsHeaderDataAndPictureOfPackedFile()
        {
            var firmware = Read(PackedBytes(26, FirmwareBytes(512, Png(3, 2), 0xa8)));

            Assert.Equal("Board", firmware.Name);
            Assert.Equal("1.2.3", firmware.Version);
            Assert.Equal(7, firmware.Revision);
            Assert.Equal(512, firmware.Pagesize);
            Assert.Equal(Checksum, firmware.Checksum);
            // The 40 data bytes come back as packets of 16, 16 and 8 despite the pagesize of 512,
            // and concatenated they equal Data.
            Assert.Equal(new[] { 16, 16, 8 }, firmware.Data.Select(p => p.Length));
            Assert.Equal(Data, firmware.Data.SelectMany(p => p));
            Assert.Equal(new Size(3, 2), firmware.Image.Size);
        }

        [Fact]
        public void GetFirmwareReadsZeroPagesizeAs256AndPictureOutsideFirmwareAsNone()
        {
            // Pagesize 0 must read as 256. Offset 0x10000 lies far past the firmware's end, so no
            // picture is read.
            var firmware = Read(PackedBytes(26, FirmwareBytes(0, Png(3, 2), 0x10000)));

            Assert.Equal(256, firmware.Pagesize);
            Assert.Null(firmware.Image);
        }

        [Fact]
        public void GetFirmwareRejectsMissingIdentifierWrongStartMarkerAndFirmwareWithoutJK()
        {
            var firmwareBytes = FirmwareBytes(512, new byte[0], 0);
            var packed = PackedBytes(26, firmwareBytes);

            // Dropping the final byte breaks the closing sequence.
            Assert.Throws<MissingPayloadException>(() => Read(packed.Take(packed.Length - 1).ToArray()));
            Assert.Throws<InvalidPayloadException>(() => Read(PackedBytes(27, firmwareBytes)));
            // Only the second leading byte changes, so the marker stays valid and the firmware
            // check fails.
            firmwareBytes[1] = 0x4c;
            Assert.Throws<InvalidFirmwareException>(() => Read(PackedBytes(26, firmwareBytes)));
        }
    }
}
