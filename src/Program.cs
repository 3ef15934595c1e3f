/*
 * Command-line flash programmer that drives an SPI flash chip through an SPI bridge device. Main
 * connects the bridge and identifies the flash, then turns the arguments into static flags and
 * values. Calibration arguments are written to flash as soon as they are parsed, while the other
 * options only select one action that runs afterwards in a fixed priority order. The metadata
 * sector holds an ASCII serial string followed by four calibration bytes; each write helper reads
 * the part it does not change, erases the sector and programs both parts back. Bytes written to or
 * read from the metadata, user-data and reset-flag areas pass through FileOperations.BitSwap.
 */
using System;
using System.Text;
using PririLio.HexFile;

/// <summary>
/// EVTENO Flashing tool
/// ver   0.3.3
/// date  10.07.2019
/// crea  01.03.2019
/// 
/// an EVTENO Flashing tool, specifically for EVTENO products.
/// the tool consists of 3 parts:
///     1. C# command line code
///         a. HexFileParser
///         b. MCP2210 interaction
///         c. FLASH interaction
///     2. autoflash Atmel memory controller
///     3. HW MCP2210 && CATALISER MAXWELL Board
/// </summary>
namespace PririLio
{
    class Program
    {
        /// <summary>
        /// HEX and LSB_FIRST route to WriteHexToFlash, and BIN and BIN_LSB_FIRST route to
        /// WriteBinToFlash. NOTHING leaves a given filename without any action.
        /// </summary>
        public enum FILE_TYPE { NOTHING, HEX, LSB_FIRST, BIN, BIN_LSB_FIRST }

        //Versions Control
        static int SW_Main = 0;
        static int SW_Sub1 = 3;
        static int SW_Sub2 = 3;

        //global Variables
        const byte FLASH_CHIP_SELECT = 1;
        /// <summary>
        /// Starts at 1, and each v or verbose argument adds one. DebugMessage prints when a
        /// message's level is at most this value, so MIN messages always show, LOW needs one v and
        /// MAX needs two.
        /// </summary>
        static int verbose = 1;
        public const int DEBUG_LEVEL_MIN = 1;
        public const int DEBUG_LEVEL_LOW = 2;
        public const int DEBUG_LEVEL_MAX = 3;
        /// <summary>
        /// A non-empty filename takes precedence over every other post-parse action.
        /// </summary>
        static string Filename = string.Empty; //File to Download
        static string ReadBackFilename = string.Empty; //Filename to store the data downloaded
        static string SerialString = "";
        /// <summary>
        /// Two or three characters such as S1 or S2H; combined with SerialString to form the stored
        /// serial string.
        /// </summary>
        static string LSPType;
        static bool ReadBack = false; //Read back persistent Memory aftrer Download
        static ulong StartAddress = 0;
        /// <summary>
        /// Zero means no serial action is selected. 999999 makes WriteMetaData erase the user-data
        /// and metadata sectors without writing new metadata.
        /// </summary>
        static ulong SerialNumber = 0;
        static bool help = false; //print help at the end
        static bool udread = false;
        static bool udwrite = false;
        static bool mdwrite = false;
        static bool factory_reset = false; //issue a factory reset next restart
        /// <summary>
        /// Set by ReadUserData to record which of the two user-data blocks it returned.
        /// </summary>
        static bool CHIP1 = false;
        static FILE_TYPE FileType = FILE_TYPE.NOTHING; //SETUP SHOULD PRETEND NOTHING

        //MCP2210 Device Class
        static MCP2210Interaction MCP2210Device;

        //FLASH Class
        static FlashInteraction SPIFlash;

        //Calibration Values
        static byte Revision = 4;
        /// <summary>
        /// On flash each user-data byte occupies every fourth byte, so 29 bytes span 4 * 29 = 116
        /// bytes.
        /// </summary>
        static ulong UserDataLength = 29; //2 serial bytes ASCII !!! EEPROM Dependent Value!
        /// <summary>
        /// These addresses are 29, 30 and 31 times 65536 (0x1D0000, 0x1E0000, 0x1F0000). They match
        /// the numbers passed to SectorErase for user data, the factory-reset flag and metadata.
        /// </summary>
        static ulong UserDataAddress0 = 1966080 - 65536;
        static ulong Reserved = 1966080;
        static ulong MetaDataAddress = 2031616;


        //MAIN
        static void Main(string[] args)
        {
            
            Console.WriteLine("EVTENO Flash Programmer V" + SW_Main + "." + SW_Sub1 + "." + SW_Sub2);
            Console.WriteLine("Made By Northwind Devices & Contoso Sound");

            MCP2210Device = new MCP2210Interaction();
         
            // Hardware setup runs before any argument is read, so even help requires a connected
            // bridge and a recognised flash.
            if (MCP2210Device.Connect() == -1)
            {
                Environment.ExitCode = 1;
                ExitProgramm();
            }

            //Initialize GPIO 0 as an output, driven low
            MCP2210Device.SetGPIOutput(0);
            // GPIO 0 stays low while the tool works and is driven high at the end of Main. Paths
            // that leave earlier through ExitProgramm never reach that step.
            MCP2210Device.SetGPIOLow(0); //default 0, was at 0

            //SPI default parameters
            MCP2210Device.SPIMode = 3;
            // SPI mode and chip select are set on the bridge before the flash object uses it for
            // GetFlashType.
            MCP2210Device.chipSelect = FLASH_CHIP_SELECT;

            SPIFlash = new FlashInteraction();
            SPIFlash.SetCommunicationInterface(MCP2210Device);

            if (SPIFlash.GetFlashType() == -1)
            {
                Environment.ExitCode = 1;
                ExitProgramm();
            }


            try
            {
                // With no arguments the usage line prints and the process exits with code 0.
                if (args.Length == 0)
                {
                    PrintHelp();
                    ExitProgramm();
                }
                // Arguments are handled in order, and one argument can reach several of the prefix
                // checks below because they are separate if blocks. Each check first tests the
                // length so that Substring stays within the argument.
                foreach (String arg in args)
                {
                    if (arg == "v" || arg == "verbose")
                    {
                        verbose++;
                        DebugMessage("Verbose at " + verbose + "\r\n", DEBUG_LEVEL_LOW);
                    }
                    else if (arg == "help" || arg == "h")
                    {
                        help = true;
                    }
                    else if (arg == "readuserdata")
                    {
                        udread = true;
                    }
                    else
                    {
                        // The length must exceed 5, so a bare file= or type= with nothing after it
                        // is ignored.
                        if (arg.Length > 5)
                        {
                            if (arg.Substring(0, 5) == "file=")
                            {
                                Filename = arg.Substring(5, arg.Length - 5);
                                DebugMessage("Filename: " + Filename + "\r\n", DEBUG_LEVEL_MIN);
                            }
                            else if (arg.Substring(0, 5) == "type=")
                            {
                                String Type = arg.Substring(5, arg.Length - 5);
                                Type = Type.ToLower();
                                if (Type == "hex")
                                {
                                    FileType = FILE_TYPE.HEX;
                                    DebugMessage("Filetype: Hex File\r\n", DEBUG_LEVEL_MIN);
                                }
                                else if (Type == "lsbfirst")
                                {
                                    FileType = FILE_TYPE.LSB_FIRST;
                                    DebugMessage("Filetype: LSB First Hex File\r\n", DEBUG_LEVEL_MIN);
                                }
                                else if (Type == "bin")
                                {
                                    FileType = FILE_TYPE.BIN;
                                    DebugMessage("Filetype: Binary\r\n", DEBUG_LEVEL_MIN);
                                }
                                else if (Type == "binlsbfirst")
                                {
                                    FileType = FILE_TYPE.BIN_LSB_FIRST;
                                    DebugMessage("Filetype: LSB First Binary File\r\n", DEBUG_LEVEL_MIN);
                                }
                                else
                                {
                                    DebugMessage("Filetype: WRONG FILETYPE\r\n", DEBUG_LEVEL_MIN);
                                    Environment.ExitCode = 1;
                                    ExitProgramm();
                                }

                                // type= must come after file=. If it comes first, Filename is
                                // still empty, so help is set and the program prints usage and
                                // exits.
                                if (Filename == String.Empty)
                                {
                                    help = true;
                                }
                            }
                        }
                        if (arg.Length > 7)
                        {

                            if (arg.Substring(0, 7) == "serial=")
                            {
                                // Worked cases: serial=S1123456 gives type S1 and serial 123456;
                                // serial=S2H123456 gives S2H; serial=SP3123456 gives SP3. A value
                                // too short for these fixed offsets throws and lands in the catch
                                // below.
                                LSPType = arg.Substring(7, 2);
                                SerialString = "";

                                //LSP S1 & S6
                                if (LSPType == "S1" || LSPType == "S6")
                                {
                                    DebugMessage("LSPType:" + LSPType + "\r\n", DEBUG_LEVEL_MIN);
                                    SerialString = arg.Substring(9, 6);
                                }

                                //S2, S3, S4 & S5
                                else if (LSPType == "S2" || LSPType == "S3" || LSPType == "S4" || LSPType == "S5")
                                {
                                    if (arg.Substring(9, 1) == "H" || arg.Substring(9, 1) == "V")
                                    {
                                        LSPType = arg.Substring(7, 3);
                                        DebugMessage("LSPType:" + LSPType + "\r\n", DEBUG_LEVEL_MIN);
                                        SerialString = arg.Substring(10, 6);
                                    }
                                    else
                                    {
                                        DebugMessage("Invalid Loudspeaker Subtype\r\n", DEBUG_LEVEL_MIN);
                                    }
                                }

                                //SP1, SP2, SP3, SP4, SP5 & SP6
                                else if (LSPType == "SP")
                                {
                                    if (arg.Substring(9, 1) == "1" || arg.Substring(9, 1) == "2" || arg.Substring(9, 1) == "3" || arg.Substring(9, 1) == "4" || arg.Substring(9, 1) == "5" || arg.Substring(9, 1) == "6")
                                    {
                                        LSPType = arg.Substring(7, 3);
                                        DebugMessage("LSPType:" + LSPType + "\r\n", DEBUG_LEVEL_MIN);
                                        SerialString = arg.Substring(10, 6);
                                    }
                                    else
                                    {
                                        DebugMessage("Invalid Loudspeaker Subtype\r\n", DEBUG_LEVEL_MIN);
                                    }
                                }

                                else
                                {
                                    DebugMessage("Invalid Loudspeaker type\r\n", DEBUG_LEVEL_MIN);
                                }

                                // An unknown type or subtype leaves SerialString empty, so this
                                // parse fails and the program exits with code 1.
                                if (!UInt64.TryParse(SerialString, out SerialNumber))
                                {
                                    Console.WriteLine("Error Parsing Serial Number");
                                    Environment.ExitCode = 1;
                                    ExitProgramm();
                                }
                                DebugMessage("Serial Number: " + SerialNumber + "\r\n", DEBUG_LEVEL_MIN);
                            }

                            else if (arg.Substring(0, 7) == "calch1=" || arg.Substring(0, 7) == "calch2=" || arg.Substring(0, 7) == "calch3=" || arg.Substring(0, 7) == "calch4=")
                            {

                                //reqread
                                byte[] ReturnedData = ReadCalibration();

                                // Index 5 of calchN= is the channel digit N.
                                DebugMessage("Cal channel: " + arg.Substring(5, 1) + "\r\n", DEBUG_LEVEL_LOW);


                                long ToCalVal = 0;
                                // The value is parsed as a long and later cut to its low 8 bits,
                                // e.g. 300 is stored as 44.
                                if (!long.TryParse(arg.Substring(7, arg.Length - 7), out ToCalVal))
                                {
                                    Console.WriteLine("Error Parsing Calibration Value");
                                    Environment.ExitCode = 1;
                                    ExitProgramm();
                                }
                                else
                                {
                                    // mdwrite only selects the empty branch after parsing, so no
                                    // other action or missing-filename message follows.
                                    mdwrite = true;
                                }
                                DebugMessage("Cal value: " + ToCalVal + "\r\n", DEBUG_LEVEL_LOW);
                                switch (arg.Substring(5, 1))
                                {
                                    case "1":
                                        ReturnedData[0] = (byte)ToCalVal;
                                        break;
                                    case "2":
                                        ReturnedData[1] = (byte)ToCalVal;
                                        break;
                                    case "3":
                                        ReturnedData[2] = (byte)ToCalVal;
                                        break;
                                    case "4":
                                        ReturnedData[3] = (byte)ToCalVal;
                                        break;
                                }

                                // The calibration is written inside the loop. It therefore uses
                                // the SerialNumber from any serial= argument already parsed, and
                                // after a serial of 999999 WriteMetaData erases instead of
                                // writing.
                                WriteCalibration(ReturnedData);

                            }
                        }




                        if (arg.Length > 8)
                        {
                            if (arg.Substring(0, 8) == "address=")
                            {
                                // UInt64.TryParse with its default style accepts decimal digits
                                // only, so the start address must be given in decimal.
                                if (!UInt64.TryParse(arg.Substring(8, arg.Length - 8), out StartAddress))
                                {
                                    Console.WriteLine("Error Parsing Address");
                                    Environment.ExitCode = 1;
                                    ExitProgramm();
                                }
                                DebugMessage("StartAddress: " + StartAddress + "\r\n", DEBUG_LEVEL_MIN);
                            }

                            if (arg.Length > 9)
                            {
                                if (arg.Substring(0, 9) == "readback=")
                                {
                                    ReadBack = true;
                                    ReadBackFilename = arg.Substring(9, arg.Length - 9);
                                    DebugMessage("Readback to File: " + ReadBackFilename + "\r\n", DEBUG_LEVEL_MIN);
                                }
                            }
                        }

                        // setuserdata: is 12 characters and needs a length over 11; factory_reset
                        // is 13 characters and needs a length over 12.
                        if (arg.Length > 11)
                        {
                            if (arg.Substring(0, 12) == "setuserdata:")
                            {
                                udwrite = true;
                            }
                            else if (arg.Length > 12 && arg.Substring(0, 13) == "factory_reset")
                            {
                                factory_reset = true;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any exception from parsing, including Substring running past a short argument,
                // sets exit code 1 and shows help, which then exits.
                Console.WriteLine("Error Parsing Command Line Options");
                help = true;
                Environment.ExitCode = 1;
            }

            if (help)
            {
                PrintHelp();
                ExitProgramm();
            }

            // After parsing, at most one branch runs, in this order: file, serial, read user data,
            // write user data, calibration (already written), factory reset.
            if (Filename != string.Empty)
            {

                if (((FileType == FILE_TYPE.HEX) || (FileType == FILE_TYPE.LSB_FIRST)))
                {
                    // Both writers return -1 on failure; the process still continues to the GPIO
                    // and exit steps, with code 1.
                    if (FileOperations.WriteHexToFlash(Filename, ref SPIFlash, FileType, StartAddress, ReadBack, ReadBackFilename) == -1)
                    {
                        Console.WriteLine("Programm ... FAILED");
                        Environment.ExitCode = 1;
                    }
                }
                else if (((FileType == FILE_TYPE.BIN) || (FileType == FILE_TYPE.BIN_LSB_FIRST)))
                {
                    if (FileOperations.WriteBinToFlash(Filename, ref SPIFlash, FileType, StartAddress, ReadBack, ReadBackFilename) == -1)
                    {
                        Console.WriteLine("Programm ... FAILED");
                        Environment.ExitCode = 1;
                    }
                }
            }
            else if (SerialNumber != 0)
            {


                // The stored string is the type followed by six digits, e.g. S1123456 (8 bytes) or
                // S2H123456 (9 bytes). This is why ReadSerialString picks a length of 8 or 9.
                WriteSerialString(Encoding.ASCII.GetBytes(LSPType + SerialString));

            }
            else if (udread == true)
            {
                ReadUserData();
            }
            /*
             * Programmer User Data: HALF IMPLEMENTED! DO NOT USE! GAIN TESTED!
             *
             */
            else if (udwrite == true)
            {
                byte[] ReadData = ReadUserData();
                // Byte 0 cycles through 0, 1 and 2: a stored 2 becomes 3 and wraps to 0.
                int input = ReadData[0];
                DebugMessage("input:" + input + "\r\n", DEBUG_LEVEL_MIN);
                input++;
                if (input > 2)
                {
                    input = 0;
                }
                DebugMessage("input:" + input + "\r\n", DEBUG_LEVEL_MIN);
                /**
                * <summary>
                * WARNING: DEV BRAKE
                * <para>modify at your own risk!</para>
                * </summary>
                */
                ReadData[0] = (byte)input;
                WriteUserData(ReadData);
            }
            else if (mdwrite == true)
            {
            }

            else if (factory_reset == true)
            {
                DebugMessage("Requesting Factory Reset...", DEBUG_LEVEL_MIN);
                // Sector 30 holds the factory-reset request at Reserved. It is erased first so the
                // two marker bytes can be programmed.
                SPIFlash.SectorErase(30);

                byte[] ReadData = new byte[] { 0x55, 0xaa };
                ulong DataLength = (ulong)ReadData.Length;

                // The markers are swapped in place, so the readback below compares raw flash bytes
                // with the swapped buffer.
                FileOperations.BitSwap(ref ReadData, (int)DataLength);
                // On a programming failure the code still reads back and compares, and that
                // comparison decides the final message.
                if (SPIFlash.PageProgramm(ref ReadData, DataLength, Reserved) == -1)
                {
                    Console.WriteLine("Factory Reset ... FAILED");
                    Environment.ExitCode = 1;
                }
                byte[] DataBack = new byte[DataLength];
                SPIFlash.ReadDataBytes(ref DataBack, DataLength, Reserved);

                bool check = true;
                for (uint i = 0; i < DataLength; i++)
                {
                    if (DataBack[i] != ReadData[i])
                    {
                        check = false;
                    }
                }
                if (check)
                {
                    DebugMessage("request registered.\r\n", DEBUG_LEVEL_MIN);
                }
                else
                {
                    DebugMessage("failed!\r\n", DEBUG_LEVEL_MIN);
                    Environment.ExitCode = 1;
                }

            }
            else
            {
                Console.WriteLine("Please set a Filename or a Serial Number");
            }


            // Releases GPIO 0 on the normal exit path.
            MCP2210Device.SetGPIOHigh(0);
            ExitProgramm();

        }

        /// <summary>
        /// Reads 116 bytes from UserDataAddress0 and keeps every fourth byte (offsets 0, 4, ...
        /// 112) as the 29 user-data bytes, then bit-swaps them. A block counts as valid when its
        /// byte 28 equals Revision, and byte 27 decides between two valid blocks. The chosen block
        /// is returned and recorded in CHIP1.
        /// </summary>
        private static byte[] ReadUserData()
        {
            byte[] SerData = new byte[4 * UserDataLength];
            byte[] data;
            byte[] UserData0 = new byte[UserDataLength];
            byte[] UserData1 = new byte[UserDataLength];

            // A busy-check failure is only reported; the read still goes ahead.
            if (SPIFlash.CheckFlashBusy() == -1)
            {
                Console.WriteLine("User Data Read   : Check Flash Busy failed");
            }


                SPIFlash.ReadDataBytes(ref SerData, 4 * UserDataLength, UserDataAddress0);

            for (uint i = 0; i < 4 * UserDataLength; i += 4)
            {
                UserData0[i / 4] = SerData[i];
            }


            FileOperations.BitSwap(ref UserData0, (int)UserDataLength);


            //check CHIP_0 or CHIP_1
            if (UserData0[28] == Revision)
            {
                // With both blocks valid, the pairs 255/1 and 1/255 are decided explicitly.
                // Otherwise block 0 wins only when its byte 27 is strictly larger, and ties pick
                // block 1.
                if (UserData1[28] == Revision)
                {

                    if (UserData0[27] == 255 && UserData1[27] == 1)
                    {
                        CHIP1 = true;
                    }
                    else if (UserData0[27] == 1 && UserData1[27] == 255)
                    {
                        CHIP1 = false;
                    }
                    else if (UserData0[27] > UserData1[27])
                    {
                        CHIP1 = false;
                    }
                    else//UserData0[27] <= UserData1[27]
                    {
                        CHIP1 = true;
                    }
                }
                else
                {
                    CHIP1 = false;
                }
            }
            else
            {
                // If only one block carries Revision in byte 28, that block is used; if neither
                // does, block 0 is returned.
                if (UserData1[28] == Revision)
                {
                    CHIP1 = true;
                }
                else
                {
                    CHIP1 = false;//Not Supported
                }
            }
            if (CHIP1)
            {
                DebugMessage("UserData1: ", DEBUG_LEVEL_LOW);
                data = UserData1;
            }
            else
            {
                DebugMessage("UserData0: ", DEBUG_LEVEL_LOW);
                data = UserData0;
            }

            for (uint i = 0; i < UserDataLength; i++)
            {
                DebugMessage(Convert.ToString(data[i]) + " ", DEBUG_LEVEL_LOW);
            }
            // The closing line break prints at MIN even though the bytes themselves print only at
            // LOW.
            DebugMessage("\r\n", DEBUG_LEVEL_MIN);

            return data;
        }



        /**
         * <summary>
         * WARNING: DEV BRAKE
         * <para>modify at your own risk!</para>
         * </summary>
         */
        private static int WriteUserData(byte[] Data)
        {



            // Spreads Data over a 256-byte buffer at every fourth offset, the layout ReadUserData
            // reads back, so Data needs at least 29 bytes. Revision goes to offset 112 (4 * 28)
            // and the block marker to offset 108 (4 * 27).
            byte[] UserData = new byte[256];

            for (int i = 0; i < 4 * (int)UserDataLength; i += 4)
            {
                UserData[i] = Data[i / 4];
            }


            //set revision
            UserData[4 * 28] = Revision;

            //set second byte invalid
            UserData[4 * 27] = 0b00000001;
            // The whole buffer is swapped before the sector erase, and the marker is then
            // overwritten with 0xFF.
            FileOperations.BitSwap(ref UserData, 256);


            SPIFlash.SectorErase(29);//there are 32 sectors
            //set second byte valid afterwards (write in that order)
            UserData[4 * 27] = 0xff;

            // Only 4 * 29 = 116 bytes are programmed, so the rest of the buffer is never written.
            // A failure sets exit code 1 and returns -1.
            if (SPIFlash.PageProgramm(ref UserData, 4 * UserDataLength, UserDataAddress0) == -1)
            {
                DebugMessage("Error while writing User Data\r\n", DEBUG_LEVEL_MIN);
                Environment.ExitCode = 1;
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// The four calibration bytes sit right after the serial string, so their address is
        /// MetaDataAddress plus 8 or 9 depending on the stored type.
        /// </summary>
        private static byte[] ReadCalibration()
        {
            byte[] data = new byte[4];

            byte[] SerData = ReadSerialString();

            SPIFlash.ReadDataBytes(ref data, 4, MetaDataAddress + (ulong)SerData.Length);
            FileOperations.BitSwap(ref data, 4);


            DebugMessage("CalValues: " + data[0] + " " + data[1] + " " + data[2] + " " + data[3] + "\r\n", DEBUG_LEVEL_LOW) ;
            return data;
        }

        /// <summary>
        /// Reads the first two stored bytes to learn the type. A second character of 1 or 6 (S1,
        /// S6) means 8 bytes and anything else means 9; that many bytes are then reread from the
        /// start of the metadata.
        /// </summary>
        private static byte[] ReadSerialString()
        {
            UInt64 SerStringLength = 0;
            byte[] FirstByte = new byte[2];
            SPIFlash.ReadDataBytes(ref FirstByte, 2, MetaDataAddress);

            FileOperations.BitSwap(ref FirstByte, 2);
            string AsciiFirstByte= Encoding.ASCII.GetString(FirstByte);

            if ((AsciiFirstByte[1] == '1') || (AsciiFirstByte[1] == '6'))
            {
                SerStringLength = 8;
            }
            else
            {
                SerStringLength = 9;
            }

            byte[] SerData = new byte[SerStringLength];

            SPIFlash.ReadDataBytes(ref SerData, SerStringLength, MetaDataAddress);

            FileOperations.BitSwap(ref SerData, (int)SerStringLength);

            DebugMessage("ReadSerialString: " + Encoding.ASCII.GetString(SerData) + "\r\n", DEBUG_LEVEL_LOW);

            return SerData;
        }


        /**
         * <summary>
         * WARNING: DEV BRAKE
         * <para>modify at your own risk!</para>
         * </summary>
         */
        private static int WriteCalibration(byte[] CalValues)
        {
            // The existing serial string is read before WriteMetaData erases the sector, so it
            // survives the calibration change.
            WriteMetaData(ReadSerialString(), CalValues);

            return 0;
        }
        private static int WriteSerialString(byte[] SerString)
        {
            // Calibration is read first for the same reason: the metadata sector erase clears both
            // parts.
            byte[] CalVals = ReadCalibration();
            WriteMetaData(SerString, CalVals);

            return 0;
        }


        /**
         * <summary>
         * WARNING: DEV BRAKE
         * <para>modify at your own risk!</para>
         * </summary>
         */
        private static int WriteMetaData(byte[] SerString, byte[] CalVals)
        {
            // With serial number 999999 the user-data sector is erased too, and the write below is
            // skipped, leaving both sectors erased.
            if (SerialNumber == 999999) //INTRODUCED UserData to Store MetaData + UserData
            {
                DebugMessage("Erasing UserData...", DEBUG_LEVEL_MIN);
                SPIFlash.SectorErase(29);
                DebugMessage("done.\r\n", DEBUG_LEVEL_MIN);
            }

            DebugMessage("Erasing MetaData...", DEBUG_LEVEL_MIN);
            SPIFlash.SectorErase(31);
            DebugMessage("done.\r\n", DEBUG_LEVEL_MIN);

            if (SerialNumber != 999999)
            {
                // Concatenation makes a new array, so the in-place BitSwap below leaves SerString
                // and CalVals unchanged for the verification.
                byte[] dat = AppendTwoByteArrays(SerString, CalVals);
                DebugMessage("Writing MetaData...", DEBUG_LEVEL_MIN);
                ulong ByteLength = (ulong)dat.Length; //determining the length of the byte sequence
                FileOperations.BitSwap(ref dat, (int)ByteLength); //bit swapping, because of catalyzer maxwell board
                // A programming failure sets exit code 1, but the readback still runs.
                if (SPIFlash.PageProgramm(ref dat, ByteLength, MetaDataAddress) == -1)
                {
                    Console.WriteLine("MetaData Write ... FAILED");
                    Environment.ExitCode = 1;
                }


                byte[] ReadCalVals;
                // Verification rereads both parts through the same helpers, so a different stored
                // type character also changes the length read back.
                byte[] ReadData = ReadSerialString();

                ReadCalVals = ReadCalibration();

                DebugMessage("CalVerification: " + ReadCalVals[0] + " " + ReadCalVals[1] + " " + ReadCalVals[2] + " " + ReadCalVals[3] + "\r\n", DEBUG_LEVEL_LOW);
                bool value = true;
                for(int i = 0; i < 4; i++)
                {
                    if(ReadCalVals[i] != CalVals[i])
                    {
                        value = false;
                    }
                }


                DebugMessage(" - readback: " + Encoding.ASCII.GetString(ReadData) + " - ", DEBUG_LEVEL_LOW);
                // Both the four calibration bytes and the serial string, compared as ASCII text,
                // must match for OK; any mismatch sets exit code 1.
                if (value && (String.Equals(Encoding.ASCII.GetString(ReadData), Encoding.ASCII.GetString(SerString))))
                {
                    DebugMessage("OK!\r\n", DEBUG_LEVEL_MIN);
                }
                else
                {
                    DebugMessage("Meh.\r\n", DEBUG_LEVEL_MIN);
                    Environment.ExitCode = 1;
                }
            }
            return 0;
        }
        /// <summary>
        /// Returns a new array holding arrayA followed by arrayB.
        /// </summary>
        private static byte[] AppendTwoByteArrays(byte[] arrayA, byte[] arrayB)
        {
            
            byte[] arrayC = new byte[arrayA.Length + arrayB.Length];
            Buffer.BlockCopy(arrayA, 0, arrayC, 0, arrayA.Length);
            Buffer.BlockCopy(arrayB, 0, arrayC, arrayA.Length, arrayB.Length);
            return arrayC;
        }

        private static void ExitProgramm()
        {
            // Exits with code 0, or 1 once a failure has set Environment.ExitCode.
            Environment.Exit(Environment.ExitCode);
        }

        /// <summary>
        /// Prints with no added newline, so callers put their own line breaks in Message.
        /// </summary>
        public static void DebugMessage(string Message, int VerboseLevel)
        {
            if (VerboseLevel <= verbose)
            {
                Console.Write(Message);
            }
        }

        private static void PrintHelp()
        {
            // The usage line leaves out readuserdata, calchN=, readback=, setuserdata: and
            // factory_reset, which the parser also accepts.
            Console.WriteLine("Usage: PririLio.exe [h|help] file=FILENAME type=[hex|lsbfirst|bin|binlsbfirst] [address=DDDD] [serial=XXXnnnnnn] [v|verbose]");
        }
    }
}
