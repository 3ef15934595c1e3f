/*
 * Gives each test its own temporary folder holding input files and a flash image file, and runs
 * the built program on it as a separate process. Run passes the image path and ChipId through the
 * MCP2210_FLASH and MCP2210_FLASH_ID variables that SpiFlash reads, so the image is created erased
 * on the first run unless a test writes it first. Read, ReadReversed and ReadText inspect the file
 * directly, while Pattern and HexText build input data.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace PririLio.Tests
{
    /// <summary>
    /// A temporary folder with a flash image file, on which the built program is started as a
    /// process, as a user starts it.
    /// </summary>
    public class FlashImage : IDisposable
    {
        public const int Size = 0x200000;
        public readonly string Folder = Directory.CreateTempSubdirectory("pririlio").FullName;
        /// <summary>
        /// Sent as MCP2210_FLASH_ID on each Run; a test changes it before running to select another
        /// chip.
        /// </summary>
        public string ChipId = "208015";

        public string ImagePath
        {
            get { return Path.Combine(Folder, "flash.bin"); }
        }

        public string Run(params string[] Arguments)
        {
            ProcessStartInfo Start = new ProcessStartInfo("dotnet");
            Start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PririLio.dll"));
            foreach (string Argument in Arguments)
            {
                Start.ArgumentList.Add(Argument);
            }
            // Relative names returned by WriteFile resolve against this directory, and readback
            // files land here too.
            Start.WorkingDirectory = Folder;
            Start.RedirectStandardOutput = true;
            Start.Environment["MCP2210_FLASH"] = ImagePath;
            Start.Environment["MCP2210_FLASH_ID"] = ChipId;
            using (Process Program = Process.Start(Start))
            {
                // Reading all output before waiting keeps the child from blocking on a full output
                // pipe.
                string Output = Program.StandardOutput.ReadToEnd();
                Program.WaitForExit();
                return Output;
            }
        }

        public byte[] Read(int Address, int Length)
        {
            // Reads the whole file on each call; a range past its end yields a shorter array, not
            // an error.
            return File.ReadAllBytes(ImagePath).Skip(Address).Take(Length).ToArray();
        }

        /// <summary>Reads bytes that the program stores bit-reversed.</summary>
        public byte[] ReadReversed(int Address, int Length)
        {
            return Read(Address, Length).Select(ReverseBits).ToArray();
        }

        public string ReadText(int Address, int Length)
        {
            return Encoding.ASCII.GetString(ReadReversed(Address, Length));
        }

        public string WriteFile(string Name, byte[] Data)
        {
            File.WriteAllBytes(Path.Combine(Folder, Name), Data);
            return Name;
        }

        public string WriteFile(string Name, string Text)
        {
            File.WriteAllText(Path.Combine(Folder, Name), Text);
            return Name;
        }

        public static byte ReverseBits(byte Value)
        {
            int Reversed = 0;
            for (int Bit = 0; Bit < 8; Bit++)
            {
                // Bit b moves to bit 7 - b, so 0x01 becomes 0x80 and 0x03 becomes 0xC0.
                Reversed |= ((Value >> Bit) & 1) << (7 - Bit);
            }
            return (byte)Reversed;
        }

        /// <summary>Count bytes that are neither 0x00 nor 0xFF, so erased and programmed bytes show.</summary>
        public static byte[] Pattern(int Count)
        {
            // i % 254 + 1 cycles through 1 to 254: index 253 gives 254, and index 254 gives 1
            // again.
            return Enumerable.Range(0, Count).Select(i => (byte)(i % 254 + 1)).ToArray();
        }

        /// <summary>Intel HEX text: the given records first, then Data in 16-byte data records from Address.</summary>
        public static string HexText(int Address, byte[] Data, params string[] Records)
        {
            StringBuilder Text = new StringBuilder();
            foreach (string Record in Records)
            {
                Text.Append(Record + "\n");
            }
            for (int Offset = 0; Offset < Data.Length; Offset += 16)
            {
                // Only the low 16 bits of the record address are written, so Address + Offset must
                // stay below 0x10000; higher bases need extended address records passed in
                // Records.
                byte[] Line = new byte[] { 0, (byte)((Address + Offset) >> 8), (byte)(Address + Offset), 0 }
                    .Concat(Data.Skip(Offset).Take(16)).ToArray();
                Line[0] = (byte)(Line.Length - 4);
                // The checksum is the two's complement of the sum of all record bytes, so every
                // byte of the record, checksum included, sums to 0 modulo 256.
                byte Checksum = (byte)(-Line.Sum(b => (int)b));
                Text.Append(":" + Convert.ToHexString(Line) + Checksum.ToString("X2") + "\n");
            }
            return Text.Append(":00000001FF\n").ToString();
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
