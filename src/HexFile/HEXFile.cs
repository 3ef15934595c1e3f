/*
 * Decodes single Intel HEX text records. ParseHexFileLine walks a line from left to right with a
 * running index. It uses the two- and four-digit decoders for the count, offset, record type, data
 * and checksum fields. It returns the data byte count for data records and a negative code for
 * every other record type or error. Results come back through ref parameters, and a data record
 * overwrites Address with only its own offset, so any segment or linear base has to be kept
 * between calls.
 */
using System;

namespace PririLio.HexFile
{
    public static class HEXFile
    {
        /// <summary>
        /// Reads exactly two hex digits, high nibble first, and returns 0 to 255, or -1 if either
        /// is not 0-9, A-F or a-f. Example: "3F" gives 3 &lt;&lt; 4 | 15 = 63. Characters past
        /// index 1 are ignored, and a string shorter than two throws.
        /// </summary>
        private static int EncodeASCII8(string String)
        {
            int conv;

            if ((String[1] > 47) && (String[1] < 58))//0-9
                conv = String[1] - 48;
            else if ((String[1] > 64) && (String[1] < 71))//A-F
                conv = String[1] - 55;
            else if ((String[1] > 96) && (String[1] < 103))//a-f
                conv = String[1] - 87;
            else
                return (-1);


            if ((String[0] > 47) && (String[0] < 58))//0-9
                conv |= (String[0] - 48) << 4;
            else if ((String[0] > 64) && (String[0] < 71))//A-F
                conv |= (String[0] - 55) << 4;
            else if ((String[0] > 96) && (String[0] < 103))//a-f
                conv |= (String[0] - 87) << 4;
            else
                return (-1);

            return (conv);
        }

        /// <summary>
        /// Uses the same digit rules over four characters, most significant first, giving 0 to
        /// 65535 or -1. Example: "1A2B" builds 0xB, then 0x2B, 0xA2B and finally 0x1A2B = 6699.
        /// </summary>
        private static int EncodeASCII16(string String)
        {
            int conv;

            if ((String[3] > 47) && (String[3] < 58))//0-9
                conv = String[3] - 48;
            else if ((String[3] > 64) && (String[3] < 71))//A-F
                conv = String[3] - 55;
            else if ((String[3] > 96) && (String[3] < 103))//a-f
                conv = String[3] - 87;
            else
                return (-1);


            if ((String[2] > 47) && (String[2] < 58))//0-9
                conv |= (String[2] - 48) << 4;
            else if ((String[2] > 64) && (String[2] < 71))//A-F
                conv |= (String[2] - 55) << 4;
            else if ((String[2] > 96) && (String[2] < 103))//a-f
                conv |= (String[2] - 87) << 4;
            else
                return (-1);
            /*****************************************/
            if ((String[1] > 47) && (String[1] < 58))//0-9
                conv |= (String[1] - 48) << 8;
            else if ((String[1] > 64) && (String[1] < 71))//A-F
                conv |= (String[1] - 55) << 8;
            else if ((String[1] > 96) && (String[1] < 103))//a-f
                conv |= (String[1] - 87) << 8;
            else
                return (-1);


            if ((String[0] > 47) && (String[0] < 58))//0-9
                conv |= (String[0] - 48) << 12;
            else if ((String[0] > 64) && (String[0] < 71))//A-F
                conv |= (String[0] - 55) << 12;
            else if ((String[0] > 96) && (String[0] < 103))//a-f
                conv |= (String[0] - 87) << 12;
            else
                return (-1);

            return (conv);
        }

        /// <summary>
        /// Copies the string's UTF-16 code units byte for byte, two bytes per character, with no
        /// text encoding applied.
        /// </summary>
        private static Byte[] GetBytes(string str)
        {
            byte[] bytes = new byte[str.Length * sizeof(char)];
            System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }
        /// <summary>
        /// The layout read here is a colon, then count (2 digits), offset (4), type (2), data (2
        /// per byte) and checksum (2). DataOut must hold at least count bytes, up to 255. For a
        /// data record the return value is the count, so zero is a valid result for an empty
        /// record.
        /// </summary>
        public static int ParseHexFileLine(ref string DataIn, ref byte[] DataOut, ref UInt16 DataLength, ref UInt64 Address)
        {
            /*
             * Succesful implementation of hexfile parsing
             * 
             * RETURNVALUES:
             *      EndOfFile                   = -1
             *      AddressRecordSegment        = -2
             *      R_StartSegment_Addr         = -3
             *      ExtLinearAddr               = -4
             *      R_Start_LinearAddr          = -5
             *      Wrong Checksum              = -6
             *      Wrong IntelHex formatting   = -7
             *      anything else               = -2 (button mashing)
             * 
             */
            int value;
            int checksum;
            int local = 0;

            // An empty string throws here instead of returning -7, and a line too short for a
            // later field throws in Substring.
            if (DataIn[local] != ':')
            {
                return (-7); //No Intel Hex Formatting 
            }
            local++;

            // Casting to UInt16 makes a -1 parse result 65535, above any byte count.
            DataLength = (UInt16)EncodeASCII8(DataIn.Substring(local, 2));
            if (DataLength > 255)
            {
                return (-7); //No Intel Hex Formatting 
            }
            local += 2;

            int Addr = EncodeASCII16(DataIn.Substring(local, 4));
            if (Addr < 0)
            {
                return (-7); //No Intel Hex Formatting 
            }
            local += 4;


            value = EncodeASCII8(DataIn.Substring(local, 2));
            if (value < 0)
            {
                return (-7); //No Intel Hex Formatting 
            }
            local += 2;

            /* RecordType */
            switch (value)
            {
                /* Type Data */
                case 0x00:
                    // Only this record's 16-bit offset is returned; a base from an earlier type 02
                    // or 04 record is not added here.
                    Address = (uint)Addr;
                    // The checksum is the byte sum of every field after the colon, and with the
                    // checksum byte added the low 8 bits must be zero. Example
                    // ":0300300002337A1E": 03+00+30+00+02+33+7A = 0xE2, plus 0x1E = 0x100, low
                    // byte 0.
                    checksum = DataLength + ((Addr >> 8) & 0xff) + (Addr & 0xff) + value;

                    for (int i = 0; i < DataLength; i++)
                    {
                        DataOut[i] = (byte)EncodeASCII8(DataIn.Substring(local, 2));
                        checksum += DataOut[i];
                        local += 2;
                    }
                    // EncodeASCII8 reads only the first two characters of the remainder, so a
                    // trailing carriage return after the checksum has no effect.
                    checksum += (byte)EncodeASCII8(DataIn.Substring(local, (DataIn.Length - local)));
                    if((checksum & 0xff) != 0)
                    {
                        return (-6); //Wrong Checksum
                    }
                    return DataLength;


                /*EndOfFile*/
                case 0x01:
                    return (-1);


                /*RecordSegAddress*/
                case 0x02:
                    // A segment: its byte address is the value times 16, e.g. "1000" means base
                    // 0x10000 for later data records.
                    Address = (uint)((EncodeASCII16(DataIn.Substring(local, 4))) << 4);
                    return (-2);
                    //set up the segment address


                /*StartSegmentAddr*/
                case 0x03:
                    // Start address records are recognised, but their fields are not read.
                    return (-3);
                //set up the start address


                /*RecordExtLinearAddress */
                case 0x04:
                    // The value is the upper 16 bits of a 32-bit address, e.g. "0001" gives
                    // 0x10000.
                    Address = (uint)((EncodeASCII16(DataIn.Substring(local, 4))) << 16);
                    return (-4);


                /*RecordStartLinearAdress */
                case 0x05:
                    return (-5);


                /*Ohoh*/
                default:
                    return (-2);
            }
        }
    }
}
