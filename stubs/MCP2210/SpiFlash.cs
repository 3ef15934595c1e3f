// Stand-in for the flash chip wired to the MCP2210 bridge: a 2 MiB serial NOR flash, erased to
// 0xFF. MCP2210_FLASH names an image file that holds its contents across runs (created erased
// when missing); unset, the chip lives in memory for one run. MCP2210_FLASH_ID sets the
// identification reply as six hex digits (manufacturer, memory type, capacity), default 208015.
using System;
using System.IO;

namespace MCP2210
{
    class SpiFlash
    {
        private const int Size = 0x200000;
        private const int PageSize = 0x100;

        private byte[] Memory = new byte[Size];
        private byte[] Identification = { 0x20, 0x80, 0x15 };
        private string ImageFile = Environment.GetEnvironmentVariable("MCP2210_FLASH");
        private bool WriteEnableLatch = false;

        public SpiFlash()
        {
            string Id = Environment.GetEnvironmentVariable("MCP2210_FLASH_ID");
            if (!string.IsNullOrEmpty(Id))
            {
                Identification = Convert.FromHexString(Id);
            }

            Array.Fill(Memory, (byte)0xFF);
            if (string.IsNullOrEmpty(ImageFile))
            {
                return;
            }
            if (File.Exists(ImageFile))
            {
                byte[] Image = File.ReadAllBytes(ImageFile);
                Array.Copy(Image, Memory, Math.Min(Image.Length, Size));
            }
            else
            {
                File.WriteAllBytes(ImageFile, Memory);
            }
        }

        public void Transfer(byte[] tx, byte[] rx)
        {
            if (tx.Length == 0)
            {
                return;
            }
            // The chip ignores the address bits above its size.
            int Address = tx.Length < 4 ? 0 : ((tx[1] << 16) | (tx[2] << 8) | tx[3]) & (Size - 1);

            switch (tx[0])
            {
                case 0x9F: //identification
                    for (int i = 1; i < rx.Length && i <= Identification.Length; i++)
                    {
                        rx[i] = Identification[i - 1];
                    }
                    break;
                case 0x05: //status: write in progress (bit 0) is always clear, the chip is always ready
                    for (int i = 1; i < rx.Length; i++)
                    {
                        rx[i] = (byte)(WriteEnableLatch ? 0x02 : 0x00);
                    }
                    break;
                case 0x06:
                    WriteEnableLatch = true;
                    break;
                case 0x04:
                    WriteEnableLatch = false;
                    break;
                case 0x03: //read
                    for (int i = 4; i < rx.Length; i++)
                    {
                        rx[i] = Memory[(Address + i - 4) & (Size - 1)];
                    }
                    break;
                case 0x02: //page program: only clears bits, and wraps inside the page
                    if (WriteEnableLatch)
                    {
                        int Page = Address & ~(PageSize - 1);
                        for (int i = 4; i < tx.Length; i++)
                        {
                            Memory[Page | ((Address + i - 4) & (PageSize - 1))] &= tx[i];
                        }
                        Store(Page, PageSize);
                    }
                    WriteEnableLatch = false;
                    break;
                case 0xD8: //64 KiB sector erase
                    Erase(Address, 0x10000);
                    break;
                case 0x20: //4 KiB subsector erase
                    Erase(Address, 0x1000);
                    break;
                case 0xDB: //page erase
                    Erase(Address, PageSize);
                    break;
                case 0xC7: //whole-chip erase
                    Erase(0, Size);
                    break;
                case 0xAB: //release from deep power-down: nothing to do
                    break;
            }
        }

        private void Erase(int Address, int Length)
        {
            if (WriteEnableLatch)
            {
                int Start = Address & ~(Length - 1);
                Array.Fill(Memory, (byte)0xFF, Start, Length);
                Store(Start, Length);
            }
            WriteEnableLatch = false;
        }

        private void Store(int Start, int Length)
        {
            if (string.IsNullOrEmpty(ImageFile))
            {
                return;
            }
            using (FileStream Image = new FileStream(ImageFile, FileMode.OpenOrCreate, FileAccess.Write))
            {
                Image.Seek(Start, SeekOrigin.Begin);
                Image.Write(Memory, Start, Length);
            }
        }
    }
}
