/*
 * Drives a serial flash chip with standard SPI flash instructions sent over a
 * FlashCommunicationInterface, which must first be set with SetCommunicationInterface.
 * GetFlashType reads the chip's identification and picks CurrentFlash from the Flashes table.
 * Every write or erase follows the same order: write enable, the command with a 24-bit big-endian
 * address, write disable, then status-register polling until the chip is idle. ProgrammBytes
 * erases the range covering an image, writes it page by page and reads each page back to verify
 * it, while drawing a progress bar.
 */
using System;

namespace PririLio
{
    /// <summary>
    /// Issues SPI flash commands over a FlashCommunicationInterface. CurrentFlash must be set by
    /// GetFlashType before any erase or program call.
    /// </summary>
    class FlashInteraction
    {
        /// <summary>
        /// SPI is full duplex: ReadData holds what the chip returns while SendData is clocked out,
        /// so replies follow the command and address bytes, as in ReadDataBytes, where data starts
        /// at index 4.
        /// </summary>
        private FlashCommunicationInterface CommunicationInterface;

        public FlashChip CurrentFlash = null;
        private const byte SPIMODE = 3;


        public void SetCommunicationInterface(FlashCommunicationInterface Interface)
        {
            CommunicationInterface = Interface;
        }

        //Perform all Actions that are neccassary to detect the flashchip that is connected to the programm
        public int GetFlashType()
        {
            //Read Flash idetification informations and detect flash
            byte MemType = 0;
            byte MemCap = 0;
            bool flag = true;
            // Counts identification reads that match no table entry while CurrentFlash stays null.
            // The twelfth such read makes the method give up with -1.
            int counter = 0;
            while (flag)
            {
                // A failed SPI transfer returns -1 at once, with no retry.
                if (ReadIdentification(ref MemType, ref MemCap) == 0)
                {
                    // Every entry is compared; if more than one matched, the last one would be
                    // kept.
                    foreach (var ChipType in Flashes.DefinedFlashes)	//detect Chip with readed identification informations
                    {
                        if ((ChipType.MemoryType == MemType)
                            && (ChipType.MemoryCapacity == MemCap))
                        {
                            Program.DebugMessage("Flash: " + ChipType.ManufacturerName + " " + ChipType.FlashName + "\r\n", Program.DEBUG_LEVEL_MIN);
                            CurrentFlash = ChipType;
                            flag = false;
                        }
                    }

                    if (CurrentFlash == null)
                    {
                        //Error No Flashchip detected
                        if (counter <= 10)
                        {
                            counter++;
                        }
                        else
                        {
                            System.Console.WriteLine("Error Reading Flash Identifier");
                            return -1;
                        }
                    }

                }
                else
                {
                    System.Console.WriteLine("Error Reading Identifier");
                    return -1;
                }
            }


            return 0;
        }

        //Release the Flash Device from Deep Power Down Mode
        public int ReleaseDeepPowerDown()
        {
            Byte[] SendData = new Byte[1];
            Byte[] ReadData = new Byte[1];

            // 0xAB wakes the chip from deep power down; in that mode a chip does not answer other
            // instructions.
            SendData[0] = 0xAB;

            int ret = CommunicationInterface.TransferData(ref SendData, ref ReadData, 1);
            if (ret < 0)
            {
                Console.WriteLine("Error " + ret + " during the SPI data transfer.");
                return -1;
            }

            return 0;
        } 

        //Enable Writing to Flash
        private int WriteEnable()
        {
            ulong NumberBytes = 1;
            byte[] SendData = new byte[NumberBytes];
            byte[] ReadData = new byte[NumberBytes];

            // 0x06 sets the write enable latch, which the chip needs before each program or erase
            // and clears by itself once that operation ends.
            SendData[0] = 0x06;

            int ret = CommunicationInterface.TransferData(ref SendData, ref ReadData, NumberBytes);
            if (ret < 0)
            {
                System.Console.WriteLine("Write Enable: Error " + ret + " during the SPI data transfer.");
                return -1;
            }
            return 0;
        }

        //Disable writing to flash
        private int WriteDisable()
        {
            ulong NumberBytes = 1;
            byte[] SendData = new byte[NumberBytes];
            byte[] ReadData = new byte[NumberBytes];

            // 0x04 clears the write enable latch.
            SendData[0] = 0x04;

            int ret = CommunicationInterface.TransferData(ref SendData, ref ReadData, NumberBytes);
            if (ret < 0)
            {
                System.Console.WriteLine("Write Disable: Error " + ret + " during the SPI data transfer.");
                return -1;
            }
            return 0;
        }

        //Programm 256 Bytes to Flash (blocking)
        public int PageProgramm(ref byte[] Data, ulong DataLength, ulong Address)
        {
            // Page program takes at most 256 bytes, a fixed limit that does not come from
            // CurrentFlash.PageSize. On standard chips, bytes that cross a page boundary wrap to
            // the page start, so callers keep each write inside one page.
            if (DataLength > 256)
            {
                System.Console.WriteLine("Page Programm: Datalength too big: " + DataLength);
                return -1;
            }

            if (WriteEnable() == -1)
            {
                System.Console.WriteLine("Page Programm: Write Enable Failed");
                return -1;
            }


            // Four header bytes, 0x02 and the 24-bit address, come before the data. The byte casts
            // drop address bits above bit 23. Example: address 0x012345 is sent as 0x01, 0x23,
            // 0x45.
            byte[] SendData = new byte[4 + DataLength];
            byte[] ReadData = new byte[4 + DataLength];

            SendData[0] = 0x02;
            SendData[1] = (byte)(Address >> 16);
            SendData[2] = (byte)(Address >> 8);
            SendData[3] = (byte)(Address);

            for (ulong i = 0; i < DataLength; i++)
            {
                // The payload goes right after the header, so command, address and data travel in
                // one transfer.
                SendData[4 + i] = Data[i];
            }

            //Execute Command
            int ret = CommunicationInterface.TransferData(ref SendData, ref ReadData, 4 + DataLength);
            if (ret < 0)
            {
                System.Console.WriteLine("Page Programm: Encountered error " + ret + " during the SPI data transfer.");
                return -1;
            }

            // A failed write disable is only logged; the result still depends on the busy poll
            // below.
            if (WriteDisable() == -1)
            {
                System.Console.WriteLine("Page Programm: Write Disable Failed");
            }

            // Waits until the chip finishes programming, so the next command, such as the verify
            // read, sees the new data.
            if (CheckFlashBusy() == -1)
            {
                System.Console.WriteLine("Page Erase: Check Flash Busy failed");
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// SectorAddress is a sector index, not a byte address: it is checked against
        /// CurrentFlash.Sectors and multiplied by SectorSize. Example: sector 3 with 0x10000-byte
        /// sectors is sent as 0xD8, 0x03, 0x00, 0x00.
        /// </summary>
        public int SectorErase(ulong SectorAddress)
        {
            Program.DebugMessage("Delete Sector: " + SectorAddress + "\r\n", Program.DEBUG_LEVEL_LOW);

            // The ulong < 0 test is always false.
            if ((SectorAddress >= CurrentFlash.Sectors) || (SectorAddress < 0))
            {
                System.Console.WriteLine("Wrong SubSector Address: " + SectorAddress + " Max: " + CurrentFlash.Sectors + " Min: 0");
                return -1;
            }


            if (WriteEnable() == -1)
            {
                System.Console.WriteLine("Page Erase: Write Enable Failed");
                return -1;
            }

            ulong NumberBytes = 4;
            byte[] SendData = new byte[NumberBytes];
            byte[] ReadData = new byte[NumberBytes];

            SendData[0] = 0xD8;
            SendData[1] = (byte)(((SectorAddress * CurrentFlash.SectorSize) >> 16) & 0xFF);
            SendData[2] = (byte)(((SectorAddress * CurrentFlash.SectorSize) >> 8) & 0xFF);
            SendData[3] = (byte)(((SectorAddress * CurrentFlash.SectorSize)) & 0xFF);


            //Execute Command
            int ret = CommunicationInterface.TransferData(ref SendData, ref ReadData, NumberBytes);
            if (ret < 0)
            {
                System.Console.WriteLine("Page Erase: Error " + ret + " during the SPI data transfer.");
                return -1;
            }

            if (WriteDisable() == -1)
            {
                System.Console.WriteLine("Page Erase: Write Disable Failed");
            }

            if (CheckFlashBusy() == -1)
            {
                System.Console.WriteLine("Page Erase: Check Flash Busy failed");
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Follows the same sequence as SectorErase, with instruction 0x20 and subsector units.
        /// Example: index 5 with 0x1000-byte subsectors erases from byte 0x005000.
        /// </summary>
        public int SubSectorErase(ulong SubSectorAddress)
        {
            Program.DebugMessage("Delete SubSector: " + SubSectorAddress + "\r\n", Program.DEBUG_LEVEL_LOW);

            if ((SubSectorAddress >= CurrentFlash.SubSectors) || (SubSectorAddress < 0))
            {
                System.Console.WriteLine("Wrong SubSector Address: " + SubSectorAddress + " Max: " + CurrentFlash.SubSectors + " Min: 0");
                return -1;
            }


            if (WriteEnable() == -1)
            {
                System.Console.WriteLine("Page Erase: Write Enable Failed");
                return -1;
            }

            ulong NumberBytes = 4;
            byte[] SendData = new byte[NumberBytes];
            byte[] ReadData = new byte[NumberBytes];

            SendData[0] = 0x20;
            SendData[1] = (byte)(((SubSectorAddress * CurrentFlash.SubSectorSize) >> 16) & 0xFF);
            SendData[2] = (byte)(((SubSectorAddress * CurrentFlash.SubSectorSize) >> 8) & 0xFF);
            SendData[3] = (byte)(((SubSectorAddress * CurrentFlash.SubSectorSize)) & 0xFF);


            //Execute Command
            int ret = CommunicationInterface.TransferData(ref SendData, ref ReadData, NumberBytes);
            if (ret < 0)
            {
                System.Console.WriteLine("Page Erase: Error " + ret + " during the SPI data transfer.");
                return -1;
            }

            if (WriteDisable() == -1)
            {
                System.Console.WriteLine("Page Erase: Write Disable Failed");
            }

            if (CheckFlashBusy() == -1)
            {
                System.Console.WriteLine("Page Erase: Check Flash Busy failed");
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Follows the same sequence with instruction 0xDB and page units. Example: page 2 with
        /// 0x100-byte pages erases bytes 0x000200 to 0x0002FF.
        /// </summary>
        public int PageErase(ulong PageAddress)
        {
            Program.DebugMessage("Delete Page: " + PageAddress + "\r\n", Program.DEBUG_LEVEL_LOW);

            if ((PageAddress >= CurrentFlash.Pages) || (PageAddress < 0))
            {
                System.Console.WriteLine("Wrong SubSector Address: " + PageAddress + " Max: " + CurrentFlash.Pages + " Min: 0");
                return -1;
            }


            if (WriteEnable() == -1)
            {
                System.Console.WriteLine("Page Erase: Write Enable Failed");
                return -1;
            }

            ulong NumberBytes = 4;
            byte[] SendData = new byte[NumberBytes];
            byte[] ReadData = new byte[NumberBytes];

            SendData[0] = 0xDB;
            SendData[1] = (byte)(((PageAddress * CurrentFlash.PageSize) >> 16) & 0xFF);
            SendData[2] = (byte)(((PageAddress * CurrentFlash.PageSize) >> 8) & 0xFF);
            SendData[3] = (byte)(((PageAddress * CurrentFlash.PageSize)) & 0xFF);


            //Execute Command
            int ret = CommunicationInterface.TransferData(ref SendData, ref ReadData, NumberBytes);
            if (ret < 0)
            {
                System.Console.WriteLine("Page Erase: Error " + ret + " during the SPI data transfer.");
                return -1;
            }

            if (WriteDisable() == -1)
            {
                System.Console.WriteLine("Page Erase: Write Disable Failed");
            }

            if (CheckFlashBusy() == -1)
            {
                System.Console.WriteLine("Page Erase: Check Flash Busy failed");
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Erases the whole chip. It does not read CurrentFlash, so it can run before GetFlashType.
        /// </summary>
        public int BulkErase()
        {
            if (WriteEnable() == -1)
            {
                System.Console.WriteLine("Bulk Erase: Write Enable Failed");
                return -1;
            }

            ulong NumberBytes = 1;
            byte[] SendData = new byte[NumberBytes];
            byte[] ReadData = new byte[NumberBytes];

            // Chip erase: no address follows.
            SendData[0] = 0xC7;


            //Execute Command
            int ret = CommunicationInterface.TransferData(ref SendData, ref ReadData, NumberBytes);
            if (ret < 0)
            {
                System.Console.WriteLine("Bulk Erase: Error " + ret + " during the SPI data transfer.");
                return -1;
            }

            if (WriteDisable() == -1)
            {
                System.Console.WriteLine("Bulk Erase: Write Disable Failed");
            }

            if (CheckFlashBusy() == -1)
            {
                System.Console.WriteLine("Page Erase: Check Flash Busy failed");
                return -1;
            }
            return 0;
        }

        //Check if the Flash is still busy with a write or erase command
        public int CheckFlashBusy()
        {
            // Sends the Read Status Register instruction and reads the status in the second byte.
            // Bit 0 is the write-in-progress flag. Polling stops after 60 s, longer than a chip
            // erase takes, or at a failed transfer.
            ulong NumberBytes = 2;
            byte[] SendData = new byte[NumberBytes];
            byte[] ReadData = new byte[NumberBytes];

            SendData[0] = 0x05;

            System.Diagnostics.Stopwatch Timer = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                // A failed status read ends polling at once with -1 and prints no message.
                if (CommunicationInterface.TransferData(ref SendData, ref ReadData, NumberBytes) < 0)
                {
                    return -1;
                }

                if ((ReadData[1] & 0x01) == 0)
                {
                    return 0;
                }
                if (Timer.ElapsedMilliseconds >= 60000)
                {
                    System.Console.WriteLine("Check Flash Busy: Error Checking Write Flag");
                    return -1;
                }
            }
        }

        /// <summary>
        /// Sends 0x03 and the 24-bit address, then clocks out DataLength more bytes. The chip
        /// returns data from the fifth byte on, and that data is copied into the first DataLength
        /// bytes of Data, so Data must hold at least that many.
        /// </summary>
        public int ReadDataBytes(ref byte[] Data, ulong DataLength, ulong Address)
        {
            ulong NumberBytes = DataLength + 4;
            byte[] SendData = new byte[NumberBytes];
            byte[] ReadData = new byte[NumberBytes];

            SendData[0] = 0x03;
            SendData[1] = (byte)(Address >> 16);
            SendData[2] = (byte)(Address >> 8);
            SendData[3] = (byte)(Address);


            //Execute Command
            int ret = CommunicationInterface.TransferData(ref SendData, ref ReadData, NumberBytes);
            if (ret < 0)
            {
                System.Console.WriteLine("Read Data: Error " + ret + " during the SPI data transfer.");
                return -1;
            }
            for (ulong i = 0; i < DataLength; i++)
            {
                Data[i] = ReadData[i + 4];
            }

            return 0;
        }

        /// <summary>
        /// Erases, then writes, DataLength bytes of DataBuffer starting at flash address
        /// StartAddress. The erase uses the finest unit the chip supports: page, then subsector,
        /// then sector. A chip with none of these is written without erasing. Any failed erase,
        /// program or verify returns -1 at once.
        /// </summary>
        public int ProgrammBytes(ref byte[] DataBuffer, ulong StartAddress, ulong DataLength, ref FlashInteraction Flash)
        {
            Program.DebugMessage("Erasing Flash ...", Program.DEBUG_LEVEL_MIN);

            ulong StartPage = StartAddress / CurrentFlash.PageSize;
            // EndPage is exclusive and rounded up, for example start 0x80 and length 0x100 gives
            // pages 0 to 1, so EndPage = 2. An empty image erases nothing.
            ulong EndPage = (StartAddress + DataLength) / CurrentFlash.PageSize;
            if ((DataLength != 0) && ((StartAddress + DataLength) % CurrentFlash.PageSize) != 0)
            {
                EndPage++;
            }

            if (CurrentFlash.HasPageErase == true)
            {
                for (ulong i = StartPage; i < EndPage; i++)
                {
                    if (Flash.PageErase(i) == -1)
                    {
                        return -1;
                    }
                }

            }
            else if (CurrentFlash.HasSubSectorErase == true)
            {
                // Example with 0x1000-byte subsectors: start 0x800 and length 0x1000 end at
                // 0x1800, so subsectors 0 and 1 are erased.
                ulong StartSubSector = StartAddress / CurrentFlash.SubSectorSize;
                ulong EndSubSector = (StartAddress + DataLength) / CurrentFlash.SubSectorSize;
                if ((DataLength != 0) && ((StartAddress + DataLength) % CurrentFlash.SubSectorSize) != 0)
                {
                    EndSubSector++;
                }

                for (ulong i = StartSubSector; i < EndSubSector; i++)
                {
                    if (Flash.SubSectorErase(i) == -1)
                    {
                        return -1;
                    }
                }
            }
            else if (CurrentFlash.HasSectorErase == true)
            {
                // Uses the same rounding with whole sectors, so every sector the image touches is
                // erased completely, including bytes outside the image.
                ulong StartSector = StartAddress / CurrentFlash.SectorSize;
                ulong EndSector = (StartAddress + DataLength) / CurrentFlash.SectorSize;
                if ((DataLength != 0) && ((StartAddress + DataLength) % CurrentFlash.SectorSize) != 0)
                {
                    EndSector++;
                }

                for (ulong i = StartSector; i < EndSector; i++)
                {
                    if (Flash.SectorErase(i) == -1)
                    {
                        return -1;
                    }
                }
            }





            Program.DebugMessage("done\r\n", Program.DEBUG_LEVEL_MIN);


            Program.DebugMessage("Flashing Data ... \r\n", Program.DEBUG_LEVEL_MIN);

            try
            {
                Program.DebugMessage("\r\n", Program.DEBUG_LEVEL_MIN);
                int bar_ticks = 40;

                //First Page Programm has to write from offset to max page length no
                ulong temp_File_Length = 0;
                ulong temp_Flash_Address = StartAddress;
                // The first write runs from StartAddress to the end of its page, so every later
                // write starts on a page boundary. Example: start 0x80 with 0x100-byte pages
                // writes 0x80 bytes, or fewer when DataLength is smaller.
                ulong temp_PageLength = CurrentFlash.PageSize - (StartAddress % CurrentFlash.PageSize);
                if (temp_PageLength > DataLength)
                {
                    temp_PageLength = DataLength;
                }


                // Redrawn after each write, so the bar follows flash addresses from StartAddress
                // to StartAddress + DataLength.
                WriteProgressBar(bar_ticks, temp_Flash_Address, StartAddress, StartAddress + DataLength);
                if (temp_PageLength != 0)
                {
                    if (Flash.ProgrammAndVerify(ref DataBuffer, temp_PageLength, temp_Flash_Address, temp_File_Length, ref Flash) == -1)
                    {
                        return -1;
                    }

                    temp_Flash_Address += temp_PageLength;
                    temp_File_Length += temp_PageLength;
                }

                WriteProgressBar(bar_ticks, temp_Flash_Address, StartAddress, StartAddress + DataLength);

                // Full pages are written while more than one page remains. The last 1 to PageSize
                // bytes are always left to the tail write below. A verify mismatch stops
                // programming.
                for (ulong i = temp_File_Length; (DataLength > CurrentFlash.PageSize && i < (DataLength - CurrentFlash.PageSize)); i += CurrentFlash.PageSize)
                {
                    // i advances together with temp_File_Length, so the condition compares the
                    // bytes already written with DataLength minus one page.
                    if (Flash.ProgrammAndVerify(ref DataBuffer, CurrentFlash.PageSize, temp_Flash_Address, temp_File_Length, ref Flash) == -1)
                    {
                        return -1;
                    }

                    temp_Flash_Address += CurrentFlash.PageSize;
                    temp_File_Length += CurrentFlash.PageSize;

                    WriteProgressBar(bar_ticks, temp_Flash_Address, StartAddress, StartAddress + DataLength);
                }


                // Example: start 0x80 and length 0x300 write 0x80 bytes first, then 0x100 bytes at
                // 0x100 and at 0x200 in the loop, and the last 0x80 bytes here at 0x300.
                ulong bytes_to_write = DataLength - temp_File_Length;
                if (bytes_to_write != 0)
                {
                    if (Flash.ProgrammAndVerify(ref DataBuffer, bytes_to_write, temp_Flash_Address, temp_File_Length, ref Flash) == -1)
                    {
                        return -1;
                    }
                    temp_Flash_Address += bytes_to_write;
                }
                WriteProgressBar(bar_ticks, temp_Flash_Address, StartAddress, StartAddress + DataLength);

                Program.DebugMessage("\r\n", Program.DEBUG_LEVEL_MIN);
            }
            catch
            {
                System.Console.WriteLine("Error Writing Bytes");
                return -1;
            }
            Program.DebugMessage("done\r\n", Program.DEBUG_LEVEL_MIN);
            return 0;
        }

        private void WriteProgressBar(int NumberTicks, ulong act_value, ulong start_value, ulong end_value)
        {
            // Works out to (act_value − start_value) / (end_value − start_value). Example: 0x180
            // of 0x300 bytes gives 0.5, which draws 20 of 40 ticks and shows 50.0 percent.
            double fraction_done = ((double)(act_value - start_value) / ((double)(end_value - start_value) / 100) / 100);

            int tick_num = (int)(fraction_done * NumberTicks);
            // The leading carriage return goes back to the start of the console line, so each call
            // redraws the bar over the previous one.
            Program.DebugMessage("\r||", Program.DEBUG_LEVEL_MIN);
            for (int i = 0; i < NumberTicks; i++)
            {
                if (i < tick_num)
                {
                    Program.DebugMessage("=", Program.DEBUG_LEVEL_MIN);
                }
                else
                {
                    Program.DebugMessage(" ", Program.DEBUG_LEVEL_MIN);
                }
            }
            Program.DebugMessage("|| " + (string.Format("{0:P1}", fraction_done)), Program.DEBUG_LEVEL_MIN);
        }

        //Programm the given Data Bytes to flash and verifyes them again
        private int ProgrammAndVerify(ref byte[] DataBuffer, ulong DataLength, ulong Address, ulong Offset, ref FlashInteraction Flash)
        {
            // Both buffers are one page long, so DataLength must not exceed CurrentFlash.PageSize,
            // and ProgrammBytes never passes more. Offset selects where the chunk starts in
            // DataBuffer.
            byte[] WriteBuffer = new byte[CurrentFlash.PageSize];
            byte[] ReadBuffer = new byte[CurrentFlash.PageSize];

            for (ulong y = 0; y < DataLength; y++)
            {
                WriteBuffer[y] = DataBuffer[y + Offset];
            }

            // Both calls take the same Address and DataLength, so the read covers exactly the
            // bytes just programmed.
            Flash.PageProgramm(ref WriteBuffer, DataLength, Address);

            Flash.ReadDataBytes(ref ReadBuffer, DataLength, Address);

            //Verify the written data
            for (ulong i = 0; i < DataLength; i++)
            {
                // The first differing byte ends the comparison and makes the whole ProgrammBytes
                // run return -1.
                if (WriteBuffer[i] != ReadBuffer[i])
                {
                    Program.DebugMessage("Error Readback Data on Address: " + (Address + i) +
                                                        " Data: " + WriteBuffer[i].ToString("X2") +
                                                        " Read: " + ReadBuffer[i].ToString("X2") + "\r\n", Program.DEBUG_LEVEL_MIN);
                    return -1;
                }
            }
            return 0;
        }


        /// <summary>
        /// Sends 0x9F and three dummy bytes. The bytes returned with them are manufacturer, memory
        /// type and capacity; only the last two are passed back.
        /// </summary>
        public int ReadIdentification(ref byte MemoryType, ref byte MemoryCapacity)
        {
            ulong NumberBytes = 4;
            byte[] SendData = new byte[NumberBytes];
            byte[] ReadData = new byte[NumberBytes];

            SendData[0] = 0x9F;

            int res = CommunicationInterface.TransferData(ref SendData, ref ReadData, NumberBytes);
            if (res < 0)
            {
                System.Console.WriteLine("Error " + res + " during the SPI data transfer.");
                return -1;
            }

            MemoryType = ReadData[2];
            MemoryCapacity = ReadData[3];

            return 0;
        }
    }
}
