/*
 * Runs the built program once per command against a flash image in a temporary folder, then checks
 * its console output and the image bytes. Each test builds a FlashImage, writes any input files
 * into its folder, calls Run one or more times, and reads the image back with Read, ReadReversed
 * or ReadText. Runs within one test share the image, so later runs see what earlier ones wrote.
 * Tests that need untouched bytes to stand out first fill the image with a pattern or with zeros,
 * because the flash starts erased to 0xFF.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PririLio.Tests
{
    /// <summary>
    /// Each command started as a process on a fresh flash image file; the program stores serial,
    /// calibration and user data bit-reversed.
    /// </summary>
    public class CommandTests
    {
        /// <summary>
        /// Address where the program writes the serial number as text, followed directly by four
        /// calibration bytes whose offset follows the serial length.
        /// </summary>
        const int MetaData = 0x1F0000;
        /// <summary>
        /// Start of the user data area that readuserdata reports and setuserdata writes.
        /// </summary>
        const int UserData = 0x1D0000;

        [Fact]
        public void NoArgumentsPrintsBannerChipAndUsage()
        {
            using (FlashImage Flash = new FlashImage())
            {
                // The chip line appears even without a command, so the default ChipId is one the
                // program identifies.
                string Output = Flash.Run();

                Assert.Contains("EVTENO Flash Programmer V0.3.3", Output);
                Assert.Contains("Flash: Microchip M25PE16", Output);
                Assert.Contains("Usage: PririLio.exe", Output);
            }
        }

        /// <summary>
        /// Hex types parse Intel HEX and bin types copy raw bytes; the lsbfirst forms store every
        /// byte bit-reversed, which Reversed selects for the expected bytes.
        /// </summary>
        [Theory]
        [InlineData("hex", false)]
        [InlineData("lsbfirst", true)]
        [InlineData("bin", false)]
        [InlineData("binlsbfirst", true)]
        public void DownloadLandsAtAddress(string Type, bool Reversed)
        {
            using (FlashImage Flash = new FlashImage())
            {
                byte[] Data = FlashImage.Pattern(600);
                // The hex records start at address 0, so the address argument alone decides where
                // the data lands.
                string File = Type.StartsWith("bin")
                    ? Flash.WriteFile("image.bin", Data)
                    : Flash.WriteFile("image.hex", FlashImage.HexText(0, Data));

                // 4196 is 0x1064, on no page boundary, so the 600 bytes run from 4196 to 4795
                // across several page edges.
                string Output = Flash.Run("file=" + File, "type=" + Type, "address=4196", "readback=back.bin");

                Assert.DoesNotContain("FAILED", Output);
                byte[] Expected = Reversed ? Data.Select(FlashImage.ReverseBits).ToArray() : Data;
                Assert.Equal(Expected, Flash.Read(4196, 600));
                // The bytes just before and just after the range must stay erased, so nothing
                // spills outside it.
                Assert.Equal(new byte[] { 0xFF }, Flash.Read(4195, 1));
                Assert.Equal(new byte[] { 0xFF }, Flash.Read(4796, 1));
                // The readback file holds the bytes as stored in flash, so for lsbfirst types it
                // is still bit-reversed.
                Assert.Equal(Expected, System.IO.File.ReadAllBytes(Path.Combine(Flash.Folder, "back.bin")));
            }
        }

        [Fact]
        public void HexDownloadPlacesRecordAddresses()
        {
            using (FlashImage Flash = new FlashImage())
            {
                byte[] Data = FlashImage.Pattern(600);
                // Three files cover record addressing: data records from 0x100; an extended
                // segment record of 0x1000, whose base is 0x1000 × 16 = 0x10000; and extended
                // linear records of 0x0003 and 0x0004, whose bases are those values shifted left
                // 16 bits.
                string At100 = Flash.WriteFile("at100.hex", FlashImage.HexText(0x100, Data));
                string Segment = Flash.WriteFile("segment.hex", FlashImage.HexText(0, Data, ":020000021000EC"));
                // The first end-of-file record is stripped so the data at 0x200 continues under
                // the 0x30000 base, leaving 0x30020 to 0x301FF erased before the 0x40000 base
                // starts.
                string Linear = Flash.WriteFile("linear.hex",
                    (FlashImage.HexText(0, Data[..32], ":020000040003F7") + FlashImage.HexText(0x200, Data[32..64])).Replace(":00000001FF\n", "")
                    + FlashImage.HexText(0, Data[64..96], ":020000040004F6"));

                Assert.DoesNotContain("FAILED", Flash.Run("file=" + At100, "type=hex"));
                // address=8192 (0x2000) is added to the record address, so this copy lands at
                // 0x2100.
                Flash.Run("file=" + At100, "type=hex", "address=8192");
                Flash.Run("file=" + Segment, "type=hex");
                Flash.Run("file=" + Linear, "type=hex");

                Assert.Equal(Data, Flash.Read(0x100, 600));
                Assert.Equal(Data, Flash.Read(0x2100, 600));
                Assert.Equal(Data, Flash.Read(0x10000, 600));
                Assert.Equal(Data[..32], Flash.Read(0x30000, 32));
                Assert.Equal(new byte[] { 0xFF }, Flash.Read(0x301FF, 1));
                Assert.Equal(Data[32..64], Flash.Read(0x30200, 32));
                Assert.Equal(Data[64..96], Flash.Read(0x40000, 32));
            }
        }

        [Fact]
        public void WritePastChipEndFailsAndKeepsPageZero()
        {
            using (FlashImage Flash = new FlashImage())
            {
                byte[] Data = FlashImage.Pattern(600);
                string File = Flash.WriteFile("data.bin", Data);
                Flash.Run("file=" + File, "type=bin");

                // 2096896 is 256 bytes below the 2 MiB end (0x200000), so 600 bytes would overrun
                // it by 344 and the run must report failure.
                Assert.Contains("Programm ... FAILED", Flash.Run("file=" + File, "type=bin", "address=2096896"));
                // The flash wraps addresses at its size, so an overrun would land at address 0;
                // the first download must survive there.
                Assert.Equal(Data, Flash.Read(0, 600));

                // 2096552 is exactly 600 bytes below the end, so the last byte written is the
                // chip's last byte and the run succeeds.
                Assert.DoesNotContain("FAILED", Flash.Run("file=" + File, "type=bin", "address=2096552"));
                Assert.Equal(Data, Flash.Read(2096552, 600));
            }
        }

        [Fact]
        public void SerialIsStoredAndVerified()
        {
            using (FlashImage Flash = new FlashImage())
            {
                string Output = Flash.Run("serial=S2H000123");

                Assert.Contains("OK!", Output);
                Assert.Equal("S2H000123", Flash.ReadText(MetaData, 9));
            }
        }

        [Fact]
        public void CalibrationFollowsSerialAndKeepsIt()
        {
            using (FlashImage Flash = new FlashImage())
            {
                // An eight-character serial puts the four calibration bytes at MetaData + 8.
                Flash.Run("serial=S1123456");

                string Output = Flash.Run("calch3=77");

                Assert.Contains("OK!", Output);
                Assert.Equal("S1123456", Flash.ReadText(MetaData, 8));
                // calch3 sets only the third calibration byte; the other three stay erased and
                // read 255.
                Assert.Equal(new byte[] { 255, 255, 77, 255 }, Flash.ReadReversed(MetaData + 8, 4));
            }
        }

        [Fact]
        public void UserDataIsReadAndCycled()
        {
            using (FlashImage Flash = new FlashImage())
            {
                // On a fresh image the user data reads as erased bytes.
                Assert.Contains("UserData0: 255 255", Flash.Run("readuserdata", "v"));

                Flash.Run("setuserdata:");
                // After one setuserdata the first value reads 0 and the byte 28 four-byte slots in
                // (offset 112) holds 4; a second call writes 1 at the start and leaves that byte
                // at 4.
                Assert.Contains("UserData0: 0 255", Flash.Run("readuserdata", "v"));
                Assert.Equal(4, Flash.ReadReversed(UserData + 4 * 28, 1)[0]);

                Flash.Run("setuserdata:");
                Assert.Equal(1, Flash.ReadReversed(UserData, 1)[0]);
                Assert.Equal(4, Flash.ReadReversed(UserData + 4 * 28, 1)[0]);
            }
        }

        [Fact]
        public void FactoryResetIsRegistered()
        {
            using (FlashImage Flash = new FlashImage())
            {
                // The request is stored as two bytes at 0x1E0000 that read 0x55, 0xAA once
                // bit-reversed.
                Assert.Contains("request registered.", Flash.Run("factory_reset"));
                Assert.Equal(new byte[] { 0x55, 0xAA }, Flash.ReadReversed(0x1E0000, 2));
            }
        }

        [Fact]
        public void ArgumentMistakesLeaveImageUnchanged()
        {
            using (FlashImage Flash = new FlashImage())
            {
                // Filling the image with bytes that are neither 0x00 nor 0xFF makes any erase or
                // program by a rejected command show in the comparison after each run.
                File.WriteAllBytes(Flash.ImagePath, FlashImage.Pattern(FlashImage.Size));
                string Data = Flash.WriteFile("data.bin", FlashImage.Pattern(300));
                // Pattern(48) gives three 16-byte records; the last ends with data bytes 0x2F,
                // 0x30 and checksum 0x48, and raising that to 0x49 makes the record fail its
                // checksum.
                string BadHex = Flash.WriteFile("bad.hex", FlashImage.HexText(0, FlashImage.Pattern(48)).Replace("2F3048\n", "2F3049\n"));
                // Each mistake pairs by index with a message in Messages; type= before file=
                // yields the usage text, so the program checks argument order.
                string[][] Mistakes =
                {
                    new[] { "file=" + Data, "type=foo" },
                    new[] { "type=bin", "file=" + Data },
                    new[] { "serial=S9123456" },
                    new[] { "serial=S2X123456" },
                    new[] { "calch1=abc" },
                    new[] { "file=missing.bin", "type=bin" },
                    new[] { "file=" + BadHex, "type=hex" },
                };
                string[] Messages =
                {
                    "WRONG FILETYPE", "Usage:", "Invalid Loudspeaker type", "Invalid Loudspeaker Subtype",
                    "Error Parsing Calibration Value", "Programm ... FAILED", "Checksum Error",
                };

                for (int i = 0; i < Mistakes.Length; i++)
                {
                    Assert.Contains(Messages[i], Flash.Run(Mistakes[i]));
                    // The image is compared after every run, so each rejection is checked on its
                    // own.
                    Assert.Equal(FlashImage.Pattern(FlashImage.Size), File.ReadAllBytes(Flash.ImagePath));
                }
            }
        }

        [Fact]
        public void UnknownChipStopsBeforeWriting()
        {
            using (FlashImage Flash = new FlashImage())
            {
                // Run passes ChipId in the environment, so the change takes effect from the next
                // run.
                Flash.ChipId = "C22017";
                string Data = Flash.WriteFile("data.bin", FlashImage.Pattern(300));

                string Output = Flash.Run("file=" + Data, "type=bin");

                Assert.Contains("Error Reading Flash Identifier", Output);
                Assert.DoesNotContain("Erasing", Output);
                // This run created the image erased, so any programmed byte would break the
                // all-0xFF check, and the missing "Erasing" line rules out an erase.
                Assert.True(Flash.Read(0, FlashImage.Size).All(b => b == 0xFF));
            }
        }

        /// <summary>
        /// Each ID is paired with the erase unit the program should use for that chip: 256 bytes, 4
        /// KiB or 64 KiB.
        /// </summary>
        [Theory]
        [InlineData("208015", 0x100)]
        [InlineData("014015", 0x1000)]
        [InlineData("202015", 0x10000)]
        public void EachChipErasesItsOwnUnit(string ChipId, int Unit)
        {
            using (FlashImage Flash = new FlashImage())
            {
                // A zeroed image makes the erased unit show as a run of 0xFF between zero bytes.
                File.WriteAllBytes(Flash.ImagePath, new byte[FlashImage.Size]);
                Flash.ChipId = ChipId;
                const int Address = 0x11880;
                string Data = Flash.WriteFile("data.bin", FlashImage.Pattern(16));

                Flash.Run("file=" + Data, "type=bin", "address=" + Address);
                // An empty download at the same address must erase nothing, since the pattern is
                // still expected afterwards.
                Flash.Run("file=" + Flash.WriteFile("empty.bin", new byte[0]), "type=bin", "address=" + Address);

                // Rounds down to the unit: 0x11880 gives 0x11800, 0x11000 or 0x10000 for the three
                // units.
                int UnitStart = Address / Unit * Unit;
                Assert.Equal(FlashImage.Pattern(16), Flash.Read(Address, 16));
                // The unit's first byte is erased while the byte before it stays zero, and the
                // same holds at its last byte and the one after.
                Assert.Equal(new byte[] { 0, 0xFF }, Flash.Read(UnitStart - 1, 2));
                Assert.Equal(new byte[] { 0xFF, 0 }, Flash.Read(UnitStart + Unit - 1, 2));
            }
        }

        [Fact]
        public void SerialLengthPlacesCalibration()
        {
            using (FlashImage Flash = new FlashImage())
            {
                Flash.Run("serial=S6123456");
                Flash.Run("calch1=200");
                Assert.Equal(200, Flash.ReadReversed(MetaData + 8, 1)[0]);

                // A nine-character serial moves the calibration block to MetaData + 9, and the
                // stored value 200 moves with it.
                Flash.Run("serial=S4V123456");

                Assert.Equal("S4V123456", Flash.ReadText(MetaData, 9));
                Assert.Equal(new byte[] { 200, 255, 255, 255 }, Flash.ReadReversed(MetaData + 9, 4));
            }
        }
    }
}
