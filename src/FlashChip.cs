/*
 * Describes each supported SPI flash part: its identification bytes, its sector, subsector and
 * page sizes, and which erase commands it has. The known parts sit in one static table.
 * FlashInteraction.GetFlashType picks the entry whose MemoryType and MemoryCapacity match the
 * chip's identification reply. ProgrammBytes then reads the sizes and erase flags from that entry.
 */
using System;

namespace PririLio
{
    public class FlashChip
    {
        public string ManufacturerName;
        public string FlashName;

        /// <summary>
        /// Compared with the third and fourth bytes of the identification reply read by
        /// ReadIdentification.
        /// </summary>
        public byte MemoryType;
        public byte MemoryCapacity;

        public UInt64 Sectors;
        public UInt64 SectorSize;

        public UInt64 SubSectors;
        public UInt64 SubSectorSize;

        public UInt64 Pages;
        public UInt64 PageSize;

        public bool HasSectorErase;
        public bool HasSubSectorErase;
        public bool HasPageErase;

        public FlashChip(string ManufacturerName, string FlashName, byte MemoryType, byte MemoryCapacity,
                         bool HasSectorErase, UInt64 Sectors, UInt64 SectorSize,
                         bool HasSubSectorErase, UInt64 SubSectors, UInt64 SubSectorSize,
                         bool HasPageErase, UInt64 Pages, UInt64 PageSize)
        {
            this.ManufacturerName = ManufacturerName;
            this.FlashName = FlashName;

            this.MemoryType = MemoryType;
            this.MemoryCapacity = MemoryCapacity;

            this.Sectors = Sectors;
            this.SectorSize = SectorSize;

            this.SubSectors = SubSectors;
            this.SubSectorSize = SubSectorSize;

            this.Pages = Pages;
            this.PageSize = PageSize;

            this.HasSubSectorErase = HasSubSectorErase;
            this.HasSectorErase = HasSectorErase;
            this.HasPageErase = HasPageErase;
        }
    }

    public class Flashes
    {
        /// <summary>
        /// Each entry describes 2 MiB: 32 × 0x10000, 512 × 0x1000 and 8192 × 0x100 bytes. The
        /// entries differ in erase support, so ProgrammBytes uses page erase on the first, sector
        /// erase on the second and subsector erase on the third.
        /// </summary>
        public static FlashChip[] DefinedFlashes =
        {
            new FlashChip("Microchip", "M25PE16", 0x80, 0x15,
                          true, 32, 0x010000,
                          true, 512, 0x1000,
                          true, 8192, 0x0100),

            new FlashChip("Microchip", "M25P16", 0x20, 0x15,
                           true, 32, 0x010000,
                           false, 512, 0x1000,
                           false, 8192, 0x0100),

            new FlashChip("Spansion Inc.", "S25FL216", 0x40, 0x15,
                          true, 32, 0x010000,
                          true, 512, 0x1000,
                          false, 8192, 0x0100)
        };

    }
}
