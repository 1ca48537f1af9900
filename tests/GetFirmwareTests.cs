using System;
using System.Drawing;
using System.IO;
using System.Linq;
using DORROZO.FirmwareUpdater.Payloader.Core.Exceptions;
using Xunit;

namespace DORROZO.FirmwareUpdater.Payloader.Core.Tests
{
    public class GetFirmwareTests : IDisposable
    {
        private readonly string folder = FirmwareFiles.TempFolder();

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private Firmware Read(byte[] packed)
        {
            var path = Path.Combine(folder, "packed.exe");
            File.WriteAllBytes(path, packed);
            return new Payload(path).GetFirmware();
        }

        [Fact]
        public void ReadsHeaderDataAndPictureOfPackedFile()
        {
            var firmware = Read(FirmwareFiles.PackedBytes(26, FirmwareFiles.FirmwareBytes(512, FirmwareFiles.Png(3, 2), 0xa8)));

            Assert.Equal("Board", firmware.Name);
            Assert.Equal("1.2.3", firmware.Version);
            Assert.Equal(7, firmware.Revision);
            Assert.Equal(512, firmware.Pagesize);
            Assert.Equal(FirmwareFiles.Checksum, firmware.Checksum);
            Assert.Equal(new[] { 16, 16, 8 }, firmware.Data.Select(p => p.Length));
            Assert.Equal(FirmwareFiles.Data, firmware.Data.SelectMany(p => p));
            Assert.Equal(new Size(3, 2), firmware.Image.Size);
        }

        [Fact]
        public void ZeroPagesizeReadsAs256AndPictureOutsideFirmwareAsNone()
        {
            var firmware = Read(FirmwareFiles.PackedBytes(26, FirmwareFiles.FirmwareBytes(0, FirmwareFiles.Png(3, 2), 0x10000)));

            Assert.Equal(256, firmware.Pagesize);
            Assert.Null(firmware.Image);
        }

        [Fact]
        public void RejectsMissingIdentifierWrongStartMarkerAndFirmwareWithoutJK()
        {
            var firmwareBytes = FirmwareFiles.FirmwareBytes(512, new byte[0], 0);
            var packed = FirmwareFiles.PackedBytes(26, firmwareBytes);

            Assert.Throws<MissingPayloadException>(() => Read(packed.Take(packed.Length - 1).ToArray()));
            Assert.Throws<InvalidPayloadException>(() => Read(FirmwareFiles.PackedBytes(27, firmwareBytes)));
            firmwareBytes[1] = 0x4c;
            Assert.Throws<InvalidFirmwareException>(() => Read(FirmwareFiles.PackedBytes(26, firmwareBytes)));
        }
    }
}
