/*
 * Checks the return code and address that HEXFile.ParseHexFileLine gives for one Intel HEX line of
 * each record type, for a bad checksum and for a missing colon.
 */
using PririLio.HexFile;
using Xunit;

namespace PririLio.Tests
{
    public class HexFileTests
    {
        /// <summary>
        /// A data record returns its byte count, and record types 1 to 5 return -1 to -5; a bad
        /// checksum returns -6 with the address already set, and a missing colon returns -7.
        /// </summary>
        [Theory]
        [InlineData(":0300300002337A1E", 3, 0x30UL)]
        [InlineData(":00000001FF", -1, 0UL)]
        [InlineData(":020000021000EC", -2, 0x10000UL)]
        [InlineData(":0400000300003800C1", -3, 0UL)]
        [InlineData(":020000040002F8", -4, 0x20000UL)]
        [InlineData(":04000005000000CD2A", -5, 0UL)]
        [InlineData(":0300300002337A1F", -6, 0x30UL)]
        [InlineData("0300300002337A1E", -7, 0UL)]
        public void ParseHexFileLineReturnsRecordCode(string Line, int Expected, ulong ExpectedAddress)
        {
            byte[] Data = new byte[100];
            ushort Length = 0;
            ulong Address = 0;

            Assert.Equal(Expected, HEXFile.ParseHexFileLine(ref Line, ref Data, ref Length, ref Address));
            Assert.Equal(ExpectedAddress, Address);
            if (Expected > 0)
            {
                Assert.Equal(new byte[] { 0x02, 0x33, 0x7A }, Data[..3]);
            }
        }
    }
}
