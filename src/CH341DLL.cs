using System;
using System.Runtime.InteropServices;

namespace CH341A_Programmer
{
    /// <summary>
    /// Calls into the CH341's vendor library: CH341DLL.DLL on Windows, libCH341DLL.so under Mono.
    /// Only the functions that UsbManager uses are declared.
    /// </summary>
    public class CH341DLL
    {
        [DllImport("CH341DLL.dll")]
        public static extern IntPtr CH341OpenDevice(uint iIndex);

        [DllImport("CH341DLL.dll")]
        public static extern void CH341CloseDevice(uint iIndex);

        [DllImport("CH341DLL.dll")]
        public static extern bool CH341SetStream(uint iIndex, uint iMode);

        [DllImport("CH341DLL.dll")]
        public static extern bool CH341SetDelaymS(uint iIndex, uint iDelay);

        [DllImport("CH341DLL.dll")]
        public static extern bool CH341Set_D5_D0(uint iIndex, uint iSetDirOut, uint iSetDataOut);

        [DllImport("CH341DLL.dll")]
        public static extern bool CH341StreamI2C(uint iIndex, uint iWriteLength, byte[] iWriteBuffer, uint iReadLength, byte[] oReadBuffer);

        [DllImport("CH341DLL.dll")]
        public static extern bool CH341StreamSPI4(uint iIndex, uint iChipSelect, uint iLength, byte[] ioBuffer);
    }
}
