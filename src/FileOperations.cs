/*
 * Loads an Intel HEX or raw binary image into memory and hands it to
 * FlashInteraction.ProgrammBytes, which erases and programs the chip. When Readback is set, it
 * then copies the programmed range back into a file through ReadBackToFile. The HEX path reads the
 * file twice. The first pass finds the base address and the lowest and highest data addresses; the
 * second fills a buffer sized to exactly that span. Both paths can reverse the bit order of every
 * byte before programming. Each public method returns 0 on success and -1 on any failure,
 * including any exception caught by its catch block.
 */
using System;
using PririLio.HexFile;

namespace PririLio
{
    class FileOperations
    {
        //Writes the Hex File to the Flash
        //When ReadBack is enabled, the Data will be written to the ReadBackFile
        public static int WriteHexToFlash(string filename, ref FlashInteraction Flash, Program.FILE_TYPE Type, ulong StartAddress, bool Readback, string ReadBackFileName)
        {
            try
            {
                //First get all neccassary informations of the hexfile
                //propably Baseaddress of the file (if not already given Startaddress)
                //the Datalength and the endaddress
                Program.DebugMessage("Reading HEX File ...", Program.DEBUG_LEVEL_MIN);

                String line;
                UInt64 Base_Address = 0;
                // Starts at the largest value so the first data record always replaces it.
                UInt64 Start_Address = UInt64.MaxValue;
                UInt64 End_Address = 0;
                // Stays 0 when the file holds no data record, which leaves the image empty.
                UInt64 Data_Length = 0;
                // Set by the first extended address record; after that, records of this kind only
                // change ext_addr_offset.
                bool baseaddr_flag = false;
                UInt64 ext_addr_offset = 0;
                bool ext_addr_is_ready = false;


                // Opened once per pass; the second pass reopens the same file and reads it again
                // from the start.
                System.IO.StreamReader tempfile = new System.IO.StreamReader(filename);
                if (tempfile != null)
                {

                    // Receives the data bytes of one record from ParseHexFileLine; length tells
                    // how many of them are valid.
                    byte[] hex_record = new byte[100];
                    Int32 RetVal = 0;
                    // Each line is parsed on its own; this first pass only measures the image and
                    // stores none of its bytes.
                    while ((line = tempfile.ReadLine()) != null)
                    {
                        UInt64 Address = 0;
                        ushort length = 0;
                        // ParseHexFileLine returns a negative code for each non-data record type
                        // or error, and fills in the bytes, count and address of a data record.
                        RetVal = HEXFile.ParseHexFileLine(ref line, ref hex_record, ref length, ref Address);
                        switch (RetVal)
                        {
                            case -1:
                                Program.DebugMessage(line + " End Of File\r\n", Program.DEBUG_LEVEL_MAX);
                                break;
                            case -2:
                                Program.DebugMessage(line + " Extended Segment Address Record (16Bit StartAddress)\r\n", Program.DEBUG_LEVEL_MAX);
                                // The first extended address record becomes the file base address.
                                // Every later one is added, less that base, to the record addresses
                                // that follow it.
                                if (!baseaddr_flag)
                                {
                                    Base_Address = Address;
                                    baseaddr_flag = true;
                                }
                                else
                                {
                                    ext_addr_offset = Address - Base_Address;
                                    ext_addr_is_ready = true;
                                }
                                break;
                            case -3:
                                Program.DebugMessage(line + " Start Segment Address Record\r\n", Program.DEBUG_LEVEL_MAX);
                                break;
                            case -4:
                                Program.DebugMessage(line + " Extended Linear Address Record (32Bit StartAddress)\r\n", Program.DEBUG_LEVEL_MAX);
                                if (!baseaddr_flag)
                                {
                                    Base_Address = Address;
                                    baseaddr_flag = true;
                                }
                                else
                                {
                                    ext_addr_offset = Address - Base_Address;
                                    ext_addr_is_ready = true;
                                }
                                break;
                            case -5:
                                Program.DebugMessage(line + " Start Linear Address Record\r\n", Program.DEBUG_LEVEL_MAX);
                                break;
                            case -6:
                                // A checksum or syntax error in any line stops the whole operation
                                // here, before anything is erased or written.
                                Program.DebugMessage(line + " Checksum Error\r\n", Program.DEBUG_LEVEL_MIN);
                                tempfile.Close();
                                return -1;
                            case -7:
                                Program.DebugMessage(line + " Syntax Error\r\n", Program.DEBUG_LEVEL_MIN);
                                tempfile.Close();
                                return -1;
                            // Start_Address ends as the lowest record address, End_Address as the
                            // end of the highest record.
                            default:    //Data Record 
                                        //Update the Base Address of the File with the Upper 16Bit Value
                                if (ext_addr_is_ready)
                                {
                                    // For example, a base of 0x10000 and a later extended record
                                    // of 0x20000 give an offset of 0x10000, so a record reported
                                    // at 0x0010 is placed at 0x10010.
                                    Address += ext_addr_offset;
                                }
                                //Check for new Start address
                                if (Address < Start_Address)
                                {
                                    Start_Address = Address;
                                }

                                //Check for new End Address
                                if (Address + length > End_Address)
                                {
                                    // Example: records at 0x100 and 0x200, 16 bytes each, give
                                    // Start_Address 0x100, End_Address 0x210 and Data_Length
                                    // 0x110.
                                    End_Address = Address + length;
                                }
                                //The image runs from the lowest record address to the end of the highest, gaps included
                                Data_Length = End_Address - Start_Address;
                                break;
                        }
                    }
                    tempfile.Close();
                }
                else
                {
                    Program.DebugMessage("Error Reading File: " + filename + "\\n", Program.DEBUG_LEVEL_MIN);
                    return -1;
                }



                //Now we have all neccessary Informations, so we load the data to memory
                baseaddr_flag = false;
                // The second pass rebuilds the extended address state from scratch, but
                // Base_Address keeps its first-pass value, so every offset comes out the same as
                // in the first pass.
                ext_addr_offset = 0;
                ext_addr_is_ready = false;
                // Sized from the first pass. Gaps between records stay 0xFF, the erased value.
                byte[] DataBuffer = new byte[Data_Length];
                Array.Fill(DataBuffer, (byte)0xFF);
                System.IO.StreamReader file = new System.IO.StreamReader(filename);
                if (file != null)
                {
                    Int32 RetVal = 0;
                    byte[] hex_record = new byte[100];
                    while ((line = file.ReadLine()) != null)
                    {
                        UInt64 Address = 0;
                        ushort length = 0;
                        RetVal = HEXFile.ParseHexFileLine(ref line, ref hex_record, ref length, ref Address);
                        switch (RetVal)
                        {
                            case -2:
                                if (!baseaddr_flag)
                                {
                                    // Only the flag is raised here; Base_Address already holds
                                    // this record's address from the first pass.
                                    baseaddr_flag = true;
                                }
                                else
                                {
                                    ext_addr_offset = Address - Base_Address;
                                    ext_addr_is_ready = true;
                                }
                                break;
                            case -4:
                                if (!baseaddr_flag)
                                {
                                    baseaddr_flag = true;
                                }
                                else
                                {
                                    ext_addr_offset = Address - Base_Address;
                                    ext_addr_is_ready = true;
                                }
                                break;
                            // The first pass already returned -1 on these codes, so the second
                            // pass skips them.
                            case -7:
                            case -6:
                                break;
                            case -5:
                            case -3:
                            case -1:
                                break;
                            default:    //Data Record 
                                {
                                    //Update the Base Address of the File with the Upper 16Bit Value
                                    if (ext_addr_is_ready)
                                    {
                                        Address += ext_addr_offset;
                                    }

                                    if (Type == Program.FILE_TYPE.LSB_FIRST)
                                    {
                                        // Reverses the bit order of this record's bytes in place
                                        // before they are copied into the image.
                                        BitSwap(ref hex_record, length);
                                    }

                                    // Example: with Start_Address 0x100, a 16-byte record at 0x200
                                    // fills DataBuffer[0x100] to DataBuffer[0x10F].
                                    for (ulong i = 0; i < length; i++)
                                    {
                                        // Indexed from the lowest record address, Start_Address.
                                        DataBuffer[Address - Start_Address + i] = hex_record[i];
                                    }

                                }
                                break;
                        }
                    }
                    file.Close();
                }
                else
                {
                    Program.DebugMessage("Error Reading File: " + filename + "\r\n", Program.DEBUG_LEVEL_MIN);
                    return -1;
                }

                Program.DebugMessage("done\r\n", Program.DEBUG_LEVEL_MIN);

                // The caller's StartAddress is added to the lowest record address, but a nonzero
                // base address from the file replaces it. Example: Start_Address 0x100 and a base
                // of 0x10000 give 0x10100, whatever StartAddress is.
                UInt64 WriteAddress = Start_Address + StartAddress;
                if (Base_Address != 0)
                {
                    WriteAddress = Start_Address + Base_Address;
                }


                Program.DebugMessage("Flash Start Address: " + (string.Format("0x{0:X}", WriteAddress)) + "\r\n", Program.DEBUG_LEVEL_LOW);
                // ProgrammBytes erases the pages or sectors that cover the span, then programs and
                // verifies it page by page. The readback below runs only after that succeeds.
                if (Flash.ProgrammBytes(ref DataBuffer, WriteAddress, Data_Length, ref Flash) == -1)
                {
                    return -1;
                }
                //Write back the written data to file
                if (Readback == true)
                {
                    // Reads back exactly the programmed span, including any 0xFF gap bytes between
                    // records.
                    if (ReadBackToFile(ReadBackFileName, ref Flash, WriteAddress, Data_Length) == -1)
                    {
                        return -1;
                    }
                }

            }
            catch
            {
                // Any exception thrown in the body, not only a file error, is reported with this
                // message and returns -1.
                System.Console.WriteLine("Error Reading File: " + filename);
                return -1;
            }
            return 0;
        }

        //Swaps the Datatype of Flash from byte to struct of byte
        public static void BitSwap(ref byte[] Data, int DataLength)
        {
            // Reverses the bit order of each of the first DataLength bytes in place: bit 7 moves
            // to bit 0, bit 6 to bit 1 and so on. So 0xA0 becomes 0x05, and 0x01 becomes 0x80.
            for (int i = 0; i < DataLength; i++)
            {
                int temp = Data[i];
                int temp2 = 0;
                temp2 = ((temp) & 0x80) >> 7 |
                        ((temp) & 0x40) >> 5 |
                        ((temp) & 0x20) >> 3 |
                        ((temp) & 0x10) >> 1 |
                        ((temp) & 0x08) << 1 |
                        ((temp) & 0x04) << 3 |
                        ((temp) & 0x02) << 5 |
                        ((temp) & 0x01) << 7;

                Data[i] = (byte)temp2;
            }
        }

        /// <summary>
        /// Single-byte form of the array BitSwap, called once per byte by WriteBinToFlash; returns
        /// the byte with its bit order reversed.
        /// </summary>
        private static byte BitSwap(byte Data)
        {
            int temp = Data;
            int temp2 = 0;
            temp2 = ((temp) & 0x80) >> 7 |
                    ((temp) & 0x40) >> 5 |
                    ((temp) & 0x20) >> 3 |
                    ((temp) & 0x10) >> 1 |
                    ((temp) & 0x08) << 1 |
                    ((temp) & 0x04) << 3 |
                    ((temp) & 0x02) << 5 |
                    ((temp) & 0x01) << 7;

            return (byte)temp2;
        }
        /// <summary>
        /// Programs the whole binary file, as it stands, at the caller's StartAddress, reversing
        /// each byte's bit order first when Type is BIN_LSB_FIRST. The file length sets both the
        /// programmed length and the read-back length.
        /// </summary>
        public static int WriteBinToFlash(string filename, ref FlashInteraction Flash, Program.FILE_TYPE Type, ulong StartAddress, bool Readback, string ReadBackFileName)
        {
            try
            {
                Program.DebugMessage("Reading Bin File ...\r\n", Program.DEBUG_LEVEL_MIN);

                // File.Open throws when the file cannot be opened, and that exception reaches the
                // catch block below.
                System.IO.BinaryReader reader = new System.IO.BinaryReader(System.IO.File.Open(filename, System.IO.FileMode.Open));

                if (reader == null)
                {
                    System.Console.WriteLine("Error Opening Readback File");
                    return -1;
                }

                ulong FileLength = (ulong)reader.BaseStream.Length;
                Program.DebugMessage("BinFile Length:" + FileLength + "\r\n", Program.DEBUG_LEVEL_MIN);

                // The whole file is held in memory, filled one byte at a time by the loop below.
                byte[] DataBuffer = new byte[reader.BaseStream.Length];

                for (ulong i = 0; i < FileLength; i++)
                {
                    byte temp = reader.ReadByte();

                    if (Type == Program.FILE_TYPE.BIN_LSB_FIRST)
                    {
                        DataBuffer[i] = BitSwap(temp);
                    }
                    else
                    {
                        DataBuffer[i] = temp;
                    }
                }

                reader.Close();

                //Write Data to Flash
                if (Flash.ProgrammBytes(ref DataBuffer, StartAddress, FileLength, ref Flash) == -1)
                {
                    return -1;
                }
                //Write back the written data to file
                if (Readback == true)
                {
                    // Reads back the same StartAddress and length that were just programmed.
                    if (ReadBackToFile(ReadBackFileName, ref Flash, StartAddress, FileLength) == -1)
                    {
                        return -1;
                    }
                }

            }
            catch
            {
                System.Console.WriteLine("Error Reading BinFile: " + filename);
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Creates or overwrites filename and fills it with DataLength bytes read from flash,
        /// starting at StartAddress, in chunks of at most 256 bytes.
        /// </summary>
        public static int ReadBackToFile(string filename, ref FlashInteraction Flash, ulong StartAddress, ulong DataLength)
        {
            try
            {
                Program.DebugMessage("Readback Data to File ...\r\n", Program.DEBUG_LEVEL_MIN);
                System.IO.BinaryWriter writer = new System.IO.BinaryWriter(System.IO.File.Create(filename));

                if (writer == null)
                {
                    System.Console.WriteLine("Error Opening Readback File");
                    return -1;
                }


                ulong NumberBytesRead = 256;
                ulong temp_File_Length = 0;
                byte[] ReadBuffer = new byte[NumberBytesRead];

                // Full 256-byte chunks are read only while more than 256 bytes remain, so the last
                // 1 to 256 bytes always go through the remainder read below. Example: 600 bytes
                // give chunks at 0 and 256, then 88 bytes at 512; 512 bytes give one chunk, then
                // 256.
                for (temp_File_Length = 0; temp_File_Length + NumberBytesRead < DataLength; temp_File_Length += NumberBytesRead)
                {
                    if (Flash.ReadDataBytes(ref ReadBuffer, NumberBytesRead, StartAddress + temp_File_Length) == -1)
                    {
                        System.Console.WriteLine("Error Readback Data");
                        // The writer is closed before returning, so the partly written file is
                        // released.
                        writer.Close();
                        return -1;
                    }
                    for (ulong i = 0; i < NumberBytesRead; i++)
                    {
                        writer.BaseStream.WriteByte(ReadBuffer[i]);
                    }
                }

                // With DataLength 0, nothing is read and the created file stays empty.
                ulong NumberBytesToRead = (DataLength - temp_File_Length);
                if (NumberBytesToRead > 0)
                {
                    if (Flash.ReadDataBytes(ref ReadBuffer, NumberBytesToRead, StartAddress + temp_File_Length) == -1)
                    {
                        System.Console.WriteLine("Error Readback Data");
                        writer.Close();
                        return -1;
                    }
                    for (ulong i = 0; i < NumberBytesToRead; i++)
                    {
                        writer.BaseStream.WriteByte(ReadBuffer[i]);
                    }
                }

                writer.Close();
                Program.DebugMessage("Readback Data to File ... Done\r\n", Program.DEBUG_LEVEL_MIN);

            }
            catch
            {
                System.Console.WriteLine("Error Readback Data to File: " + filename);
                return -1;
            }
            return 0;
        }
    }
}
