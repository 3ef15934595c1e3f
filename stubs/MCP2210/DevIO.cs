// Stand-in for the MCP2210 vendor DLL and the flash chip wired to the bridge: only the members
// that MCP2210Interaction calls. The bridge is always connected, and every SPI transfer goes to
// the emulated serial NOR flash in SpiFlash.cs.

namespace MCP2210
{
    public static class DllConstants
    {
        public const byte CURRENT_SETTINGS_ONLY = 0;
    }

    public class DevIO
    {
        public BridgeSettings Settings = new BridgeSettings();
        public BridgeFunctions Functions = new BridgeFunctions();

        public DevIO(uint VendorId, uint ProductId)
        {
        }
    }

    public class BridgeSettings
    {
        public int SetGpioConfig(byte Target, byte[] PinDesignation, ushort DefaultOutput, ushort DefaultDirection)
        {
            return 0;
        }

        public string GetStringManufacturer()
        {
            return "Microchip Technology Inc.";
        }

        public string GetStringDescriptor()
        {
            return "MCP2210 USB to SPI Master";
        }

        public bool GetConnectionStatus()
        {
            return true;
        }

        public int SetAllSpiSettings(byte Target, uint BitRate, uint IdleChipSelect, uint ActiveChipSelect,
                                     uint ChipSelectToDataDelay, uint DataToChipSelectDelay, uint DataToDataDelay,
                                     uint TransferSize, byte SpiMode)
        {
            return 0;
        }
    }

    public class BridgeFunctions
    {
        private ushort PinDirection = 0xFFFF;
        private ushort PinValue = 0;
        private SpiFlash Flash = new SpiFlash();

        public ushort GetGpioPinDir()
        {
            return PinDirection;
        }

        public int SetGpioPinDir(ushort Direction)
        {
            PinDirection = Direction;
            return 0;
        }

        public ushort GetGpioPinVal()
        {
            return PinValue;
        }

        public int SetGpioPinVal(ushort Value)
        {
            PinValue = Value;
            return 0;
        }

        /// <summary>
        /// One transfer framed by chip select: tx is clocked out while rx is filled.
        /// </summary>
        public int TxferSpiData(byte[] tx, byte[] rx)
        {
            Flash.Transfer(tx, rx);
            return 0;
        }
    }
}
