namespace CH341A_Programmer
{
    /// <summary>
    /// The replies to the SPI ID commands, as ReadIdSpiMode25 copies them in.
    /// </summary>
    public class ChipId
    {
        public byte[] ID9FH = new byte[3];
        public byte[] ID90H = new byte[2];
        public byte[] IDABH = new byte[1];
        public byte[] ID15H = new byte[2];
    }
}
