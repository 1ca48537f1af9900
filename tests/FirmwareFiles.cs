using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

namespace DORROZO.FirmwareUpdater.Payloader.Core.Tests
{
    /// <summary>
    /// Builds firmware and packed files byte by byte, in the layout that Payload writes and reads.
    /// </summary>
    internal static class FirmwareFiles
    {
        public static readonly byte[] Host = { 0x4d, 0x5a, 0x90, 0x00 };
        public static readonly byte[] Data = Enumerable.Range(1, 40).Select(i => (byte)i).ToArray();
        public static readonly byte[] Checksum = Enumerable.Range(0xa0, 16).Select(i => (byte)i).ToArray();

        /// <summary>
        /// The picture follows the data, at 0xA8; imageStart may point elsewhere.
        /// </summary>
        public static byte[] FirmwareBytes(short pagesize, byte[] image, int imageStart)
        {
            var firmware = new byte[0x80 + Data.Length + image.Length];
            firmware[0] = 0x4a;
            firmware[1] = 0x4b;
            Encoding.ASCII.GetBytes("Board").CopyTo(firmware, 0x02);
            Encoding.ASCII.GetBytes("1.2.3").CopyTo(firmware, 0x12);
            BitConverter.GetBytes((short)7).CopyTo(firmware, 0x24);
            BitConverter.GetBytes(Data.Length).CopyTo(firmware, 0x26);
            BitConverter.GetBytes(imageStart).CopyTo(firmware, 0x2a);
            BitConverter.GetBytes(image.Length).CopyTo(firmware, 0x2e);
            BitConverter.GetBytes(pagesize).CopyTo(firmware, 0x32);
            Checksum.CopyTo(firmware, 0x70);
            Data.CopyTo(firmware, 0x80);
            image.CopyTo(firmware, 0x80 + Data.Length);
            return firmware;
        }

        public static byte[] PackedBytes(byte marker, byte[] firmware)
        {
            using (var ms = new MemoryStream())
            {
                ms.Write(Host, 0, Host.Length);
                ms.WriteByte(marker);
                ms.Write(firmware, 0, firmware.Length);
                ms.Write(BitConverter.GetBytes(firmware.Length), 0, 4);
                ms.Write(new byte[] { 72, 101, 87 }, 0, 3);
                return ms.ToArray();
            }
        }

        public static byte[] Png(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        public static string TempFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }
    }
}
