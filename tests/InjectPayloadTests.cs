using System;
using System.IO;
using DORROZO.FirmwareUpdater.Payloader.Core.Exceptions;
using Xunit;

namespace DORROZO.FirmwareUpdater.Payloader.Core.Tests
{
    /// <summary>
    /// InjectPayload writes into the current folder, so these tests stay in one class and never
    /// run in parallel with each other.
    /// </summary>
    public class InjectPayloadTests : IDisposable
    {
        private readonly string folder = FirmwareFiles.TempFolder();

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string Write(string name, byte[] bytes)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Fact]
        public void PacksFirmwareBehindHostIntoCurrentFolder()
        {
            var firmwareBytes = FirmwareFiles.FirmwareBytes(512, new byte[0], 0);
            var outfile = Path.Combine(Directory.GetCurrentDirectory(), "DORROZOFirmwareUpdater-Board-1.2.3.exe");
            try
            {
                var firmware = Payload.InjectPayload(Write("host.exe", FirmwareFiles.Host), Write("firmware.bin", firmwareBytes));

                Assert.Equal(FirmwareFiles.PackedBytes(26, firmwareBytes), File.ReadAllBytes(outfile));
                Assert.Equal("Board", firmware.Name);
                Assert.Equal("1.2.3", firmware.Version);
                Assert.Null(firmware.Image);
            }
            finally
            {
                File.Delete(outfile);
            }
        }

        [Fact]
        public void RejectsPackedHostFirmwareWithoutJKAndMissingFiles()
        {
            var firmwareBytes = FirmwareFiles.FirmwareBytes(512, new byte[0], 0);
            var hostFile = Write("host.exe", FirmwareFiles.Host);
            var firmwareFile = Write("firmware.bin", firmwareBytes);

            Assert.Throws<InvalidPayloadException>(() =>
                Payload.InjectPayload(Write("packed.exe", FirmwareFiles.PackedBytes(26, firmwareBytes)), firmwareFile));
            Assert.Throws<InvalidFirmwareException>(() => Payload.InjectPayload(hostFile, Write("plain.bin", new byte[] { 0x4a, 0x4c })));
            Assert.Throws<FileNotFoundException>(() => Payload.InjectPayload(Path.Combine(folder, "none.exe"), firmwareFile));
            Assert.Throws<FileNotFoundException>(() => Payload.InjectPayload(hostFile, Path.Combine(folder, "none.bin")));
        }
    }
}
