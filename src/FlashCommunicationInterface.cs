using System;

namespace PririLio
{
    /// <summary>
    /// Transport abstraction for the flash; each derived class supplies connection setup and
    /// full-duplex SPI transfer.
    /// </summary>
    public abstract class FlashCommunicationInterface
    {
        /// <summary>
        /// Initializes the communication interface.
        /// </summary>
        /// <returns>0 on success, -1 on failure</returns>
        public abstract int Connect();

        /// <summary>
        /// 
        /// </summary>
        /// <param name="SendData">Data that is to be send to flash</param>
        /// <param name="ReadData">Data that was received on SPI from Flash</param>
        /// <param name="datalength">how many bytes are to be read</param>
        /// <returns>Bytes send, IF !! &lt; 0 -> FATAL ERROR</returns>
        public abstract int TransferData(ref byte[] SendData, ref byte[] ReadData, UInt64 Datalength);
    }
}
