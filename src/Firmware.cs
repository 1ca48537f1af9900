/*
 * Holds what Payload reads from an embedded firmware blob: text fields, revision, page size,
 * checksum, an optional image and data packages.
 */
using System.Collections.Generic;
using System.Drawing;

namespace DORROZO.FirmwareUpdater.Payloader.Core
{
    public class Firmware
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public short Revision { get; set; }

        public short Pagesize { get; set; }

        public byte[] Checksum { get; set; }

        public Bitmap Image { get; set; }

        public List<byte[]> Data { get; set; }
    }
}
