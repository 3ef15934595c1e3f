/*
 * Implements FlashCommunicationInterface on an MCP2210 USB-to-SPI bridge through the library's
 * DevIO object. Connect must run first: it opens the device by its USB vendor and product id and
 * writes a GPIO pin configuration. Each TransferData call rewrites the SPI settings with the
 * current SPIMode, a chip-select mask built from chipSelect and that transfer's length, then
 * exchanges the bytes.
 */
using System;

namespace PririLio
{
    class MCP2210Interaction : FlashCommunicationInterface
    {
        private byte _SPIMode;
        private int _chipSelect;

        private const uint MCP2210_VID = 0x04D8;
        private const uint MCP2210_PID = 0x00DE;
        /// <summary>
        /// Null until Connect; every method except the string getters and GetConnectionStatus
        /// dereferences it without a check.
        /// </summary>
        private MCP2210.DevIO UsbSpi;

        public byte SPIMode
        {
            get
            {
                return _SPIMode;
            }
            set
            {
                _SPIMode = value;
            }
        }

        public int chipSelect
        {
            get
            {
                return _chipSelect;
            }
            set
            {
                _chipSelect = value;
            }
        }

        //perforem the connection the the MCP2210 Chip
        public override int Connect()
        {
            UsbSpi = new MCP2210.DevIO(MCP2210_VID, MCP2210_PID);
            if (UsbSpi == null)
            {
                return -1;
            }
            // The pin configuration is written only when the device reports itself connected, and
            // CURRENT_SETTINGS_ONLY limits the change to the current settings.
            if (GetConnectionStatus() == 1)
            {
                Byte[] gpioPinDes = new Byte[9] { 0, 1, 1, 1, 1, 1, 1, 1, 0 };//pin designation array, one entry per GPIO pin
                int set_config = UsbSpi.Settings.SetGpioConfig(MCP2210.DllConstants.CURRENT_SETTINGS_ONLY, gpioPinDes, 0xFFFE, 0xFFFE);
                if (set_config != 0)
                {
                    System.Console.WriteLine("Error " + set_config + " when setting device configuration.");
                    return -1;
                }
            }
            else
            {
                System.Console.WriteLine("Error Connecting to USB Device");
                return -1;
            }
            return 0;
        }


        //Sets the given GPIO to Output
        public void SetGPIOutput(int GPIONumber)
        {
            //For Every Bit: set 0 = Output, set 1 = Input
            ushort DirValue = (ushort)(UsbSpi.Functions.GetGpioPinDir() & ~(1 << GPIONumber));
            // Read-modify-write keeps the other pins' directions. Example: GPIO 3 turns 0xFFFF
            // into 0xFFF7.
            UsbSpi.Functions.SetGpioPinDir(DirValue);
        }

        //Drives the given GPIO low
        public void SetGPIOLow(int GPIONumber)
        {
            // Clears only this pin's bit. Example: GPIO 0 turns 0x0005 into 0x0004.
            ushort Value = (ushort)(UsbSpi.Functions.GetGpioPinVal() & ~(1 << GPIONumber));
            UsbSpi.Functions.SetGpioPinVal(Value);
        }

        //Drives the given GPIO high
        public void SetGPIOHigh(int GPIONumber)
        {
            // Sets only this pin's bit. Example: GPIO 1 turns 0x0004 into 0x0006.
            ushort Value = (ushort)(UsbSpi.Functions.GetGpioPinVal() | (1 << GPIONumber));
            UsbSpi.Functions.SetGpioPinVal(Value);
        }

        public string GetStringManufacturer()
        {
            if (UsbSpi != null)
            {
                return UsbSpi.Settings.GetStringManufacturer();
            }
            return string.Empty;
        }

        public string GetStringDescriptor()
        {
            if (UsbSpi != null)
            {
                return UsbSpi.Settings.GetStringDescriptor();
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns 1 when connected, 0 when the device object exists but is not connected, and -1
        /// before Connect.
        /// </summary>
        public int GetConnectionStatus()
        {
            if (UsbSpi != null)
            {
                if (UsbSpi.Settings.GetConnectionStatus() == true)
                {
                    return 1;
                }
                return 0;
            }
            return -1;
        }

        //Set data transfers via SPI Interface
        public override int TransferData(ref byte[] SendData, ref byte[] ReadData, ulong Datalength)
        {
            // SPIMode and chipSelect must be set on this object beforehand; both default to 0.
            return TransferDataSPI(ref SendData, ref ReadData, Datalength, SPIMode, chipSelect);
        }

        //Set data transfers via SPI Interface
        public int TransferDataSPI(ref byte[] SendData, ref byte[] ReadData, ulong Datalength, byte SPIMode, int chipSelect)
        {
            // Chip-select mask with only the chosen pin low. Example: chipSelect 4 gives ~0x0010,
            // which is 0xFFEF.
            ushort TempCS = (ushort)~(0xffff & 1 << chipSelect);
            // Datalength, cast to 16 bits, is part of these settings, so they are rewritten before
            // every transfer to match that command's length.
            int set_spi = UsbSpi.Settings.SetAllSpiSettings(MCP2210.DllConstants.CURRENT_SETTINGS_ONLY, 3000000, 0xFFFF, TempCS, 0, 0, 0, (ushort)Datalength, SPIMode);
            if (set_spi < 0)
            {
                System.Console.WriteLine("Error " + set_spi + " during the SPI Settings.");
                return -1;
            }

            set_spi = UsbSpi.Functions.TxferSpiData(SendData, ReadData);
            if (set_spi < 0)
            {
                System.Console.WriteLine("Error " + set_spi + " during the SPI data transfer.");
                return -1;
            }

            return 0;
        }
    }
}
