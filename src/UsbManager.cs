/*
 * Reads, writes, erases and locks I2C EEPROMs and SPI flash chips through a CH341 or CH347 USB
 * programmer, using static members that share one state. GetConnectedProgrammer must run first: it
 * stores the programmer code in ConnectedProgrammer, and every later call dispatches on that code.
 * Each top-level operation opens device 0, sets up the bus, loops over the chip in chunks, closes
 * the device and clears IsRunning. The chunk loops build command bytes and pass them to SPIWrite,
 * SPIRead or the I2C stream calls. They report progress through a ProgressBar and a status label.
 */
using System;
using System.IO;
using System.Collections;
using System.Windows.Forms;

namespace CH341A_Programmer
{
    /// <summary>
    /// Every device call in the class passes device index 0.
    /// </summary>
    public class UsbManager
    {
        /// <summary>
        /// Opcodes for the 25-series SPI routines; the 95-series routines also use READ_DATA and
        /// PAGE_PROGRAM. They are mutable static fields, so a change made anywhere alters every
        /// later command that uses them.
        /// </summary>
        public static byte WRITE_ENABLE = 0x06;
        public static byte WRITE_DISABLE = 0x04;
        public static byte READ_STATUS_REG1 = 0x05;
        public static byte READ_STATUS_REG2 = 0x35;
        public static byte READ_DATA = 0x03;
        public static byte EWSR = 0x50;
        public static byte FAST_READ = 0x0B;
        public static byte PAGE_PROGRAM = 0x02;
        public static byte SECTOR_ERASE_4K = 0x20;
        public static byte BLOCK_ERASE_32K = 0x52;
        public static byte BLOCK_ERASE_64K = 0xD8;
        public static byte CHIP_ERASE = 0xC7;
        /// <summary>
        /// Set true when an operation starts and false when it finishes, also when it returns early
        /// after a failed SPI init.
        /// </summary>
        public static bool IsRunning = false;

        /// <summary>
        /// Programmer code: -1 before detection or when nothing answered, 1 for CH341, 7 for CH347.
        /// Every dispatch compares against 1 and 7 only, so with any other value the SPIWrite and
        /// SPIRead dispatchers return -1, and ReadSPIChip and ReadSPIChipID return null.
        /// </summary>
        public static int ConnectedProgrammer = -1;
        /// <summary>
        /// Chooses how the chunk loops report progress. True sets the bar and label directly and
        /// pumps messages with Application.DoEvents. False goes through UpdateProgress, which
        /// marshals the bar update to the bar's thread and leaves the label unchanged.
        /// </summary>
        public static bool UpdateStatus = false;

        /// <summary>
        /// Passed to CH347I2C_Set each time an I2C operation opens a CH347; the CH341 path never
        /// reads it.
        /// </summary>
        public static uint I2C_Speed = 1;
        /// <summary>
        /// Read only as iClock in CH347Init, so it affects CH347 SPI transfers and not CH341 ones.
        /// </summary>
        public static byte SPI_Speed = 0; // Low 

        /// <summary>
        /// Base for every "Time elapsed" text. The class sets it only in this initializer, so a
        /// caller that wants a time per operation must assign it before starting.
        /// </summary>
        public static DateTime Start = DateTime.Now;
       
        /// <summary>
        /// Fills the first size bytes. A size larger than buf.Length throws
        /// IndexOutOfRangeException, and a size of zero or less does nothing.
        /// </summary>
        public static void memset(byte[] buf, byte val, int size)
        {
            for (int i = 0; i < size; i++)
            {
                buf[i] = val;
            }
        }

        /// <summary>
        /// Copies len bytes forward, one at a time; either array running out throws
        /// IndexOutOfRangeException. For example, memcpy(d, 3, s, 0, 2) sets d[3] = s[0] and d[4] =
        /// s[1].
        /// </summary>
        public static void memcpy(byte[] dst, int dst_offst, byte[] src, int src_offst, uint len)
        {
            for (int i = 0; i < len; i++)
            {
                dst[dst_offst++] = src[src_offst++];
            }
        }

        /// <summary>
        /// Probes for a CH347 first, then a CH341, and closes the device again at once. When both
        /// kinds answer, the CH347 is chosen. The result is also stored in ConnectedProgrammer,
        /// which every later operation reads.
        /// </summary>
        public static int GetConnectedProgrammer()
        {
            int prog = -1;

            // Only a handle value above zero counts as an opened device.
            if (CH347DLL.CH347OpenDevice(0).ToInt32() > 0)
            {
                prog = 7; // CH347
                CH347DLL.CH347CloseDevice(0);
            }
            else if (CH341DLL.CH341OpenDevice(0).ToInt32() > 0)
            {
                prog = 1; // CH341
                CH341DLL.CH341CloseDevice(0);
            }

            // Stored even when nothing was found, so a failed probe resets any earlier detection
            // to -1.
            ConnectedProgrammer = prog;

            return prog;
        }

        /// <summary>
        /// Reads chipSize bytes in pageSize chunks, starting at I2C address 0, and returns them as
        /// one array. Each chunk goes through ReadI2CBlock at its own start address, so the device
        /// and word address are rebuilt for every chunk. A chunk whose stream call fails still
        /// appends pageSize bytes from the buffer. label must not be null, because it is written at
        /// the end even when pb is null.
        /// </summary>
        public static byte[] ReadI2CChip(int chipSize, int addressType, int pageSize, ProgressBar pb, ToolStripStatusLabel label)
        {
            IsRunning = true;

            if (ConnectedProgrammer == 1)
            {
                CH341DLL.CH341OpenDevice(0);
            }
            else if (ConnectedProgrammer == 7)
            {
                CH347DLL.CH347OpenDevice(0);
                // I2C_Speed is applied on every CH347 open, so a change takes effect at the next
                // operation. Only the CH347 path sets a speed here.
                CH347DLL.CH347I2C_Set(0, I2C_Speed);
            }

            MemoryStream CompleteDump = new MemoryStream();
            int numinbytes = 0;
            // A page size of zero or less would make the read loop never advance. The clamp to 1
            // prevents that, and comes before the buffer is sized from pageSize, so the clamps
            // below can only shrink the chunk, never grow it past the buffer.
            if (pageSize < 0x01) pageSize = 0x01;

            byte[] IOBuffer = new byte[pageSize];
            long readAddress = 0;

            if (pageSize > IOBuffer.Length)
                pageSize = IOBuffer.Length;

            // A chip smaller than one page is read as a single chunk: chipSize 128 with pageSize
            // 256 gives one 128-byte chunk.
            if (pageSize > chipSize) pageSize = chipSize;

            if (pb != null)
            {
                // Rounded up, so that a short last chunk has its step. For example, 1000 bytes in
                // pages of 64 give 16 steps.
                pb.Maximum = (chipSize + pageSize - 1) / pageSize;
                pb.Value = 0;
            }

            // The last chunk is trimmed to what remains. For example, 1000 bytes in 64-byte pages
            // read as 15 full chunks and a final 40-byte chunk.
            while (readAddress < chipSize)
            {
                /*
                 * Make sure we don't overflow the buffer on the last chunk.
                 */

                int MaxChunk = chipSize - (int)readAddress;

                if (pageSize > MaxChunk)
                    pageSize = MaxChunk;

                /*
                 * Read the next chunk.
                 */

                numinbytes += ReadI2CBlock(addressType, readAddress, IOBuffer, pageSize);

                /*
                 * Append this next chunk to our dump.
                 */

                CompleteDump.Write(IOBuffer, 0, pageSize);

                /*
                 * Advance the read address past the chunk we just read.
                 */

                readAddress += pageSize;

                if (pb != null)
                {
                    // The direct path also pumps the message loop, so queued UI events can run
                    // between chunks.
                    if (UpdateStatus)
                    {
                        pb.Value += 1;
                        // Each pass adds exactly one step, including the trimmed last chunk, so
                        // the final value equals pb.Maximum.
                        label.Text = "Reading blocks (" + pb.Value.ToString() + " of " + pb.Maximum.ToString() + ") Time elapsed: " + GetElapsedTime(Start, DateTime.Now);
                        Application.DoEvents();
                    }
                    else
                    {
                        // pb.Value + 1 is read on the calling thread before UpdateProgress
                        // marshals the set.
                        UpdateProgress(pb, pb.Value + 1);
                    }
                }

            }

            if (ConnectedProgrammer == 1)
            {
                CH341DLL.CH341CloseDevice(0);
            }
            else if (ConnectedProgrammer == 7)
            {
                CH347DLL.CH347CloseDevice(0);
            }

            IsRunning = false;
            label.Text = "Reading finished.";

            // ToArray copies the stream's contents, so the returned array does not depend on the
            // MemoryStream.
            return CompleteDump.ToArray();                
        }       

        /// <summary>
        /// Builds the I2C device address and word address for one chunk, then reads it. Types 2 to
        /// 4 put the high address bits into bits 0 to 2 of the 7-bit device address 0x50. Types 5
        /// and 6 send two address bytes. For example, type 2 with address 0x1A0 gives high byte 1,
        /// device 0x51, wire byte 0xA2, word byte 0xA0.
        /// </summary>
        public static int ReadI2CBlock(int addressType, long address, byte[] buffer, int pageSize)
        {
            // SlaveAddr holds the 7-bit device address being built, and SlaveAddr1 is what gets
            // sent, shifted left one bit at the end. Any addressType outside 0 to 6 keeps both at
            // 0x50 and sends one word byte of 0.
            byte SlaveAddr = 0x50;            
            byte SlaveAddr1 = 0x50;            
            byte[] DataAddr = new byte[2];
            int dataAddrBytes = 1;

            // Throws OverflowException for addresses above 0xFFFF, except with type 6, which sends
            // address bit 16 in the device address.
            ushort Saddress = Convert.ToUInt16(addressType == 6 ? address & 0xFFFF : address);
            // High and low bytes of the 16-bit word address; for 0x2C5 they are 0x02 and 0xC5.
            byte MemAddH = (byte)((Saddress & 0xFF00) >> 8);
            byte MemAddL = (byte)(Saddress & 0xFF);

            if (addressType == 0)
            {
                // Type 0 carries the 7-bit address in the device-address byte, shifted into place at
                // the end of the method, and sends no word byte.
                SlaveAddr1 = MemAddL;
                DataAddr[0] = 00;                                
                dataAddrBytes = 0;
            }
            else if (addressType == 1)
            {                
                SlaveAddr1 = SlaveAddr;
                DataAddr[0] = MemAddL;                
            }
            else if (addressType == 2)
            {                
                // Bit 0 of the high address byte selects bit 0 of the device address.
                if (MemAddH.IsBitSet(0)) SlaveAddr = SlaveAddr.SetBit(0); else SlaveAddr = SlaveAddr.ClearBit(0);
                SlaveAddr1 = SlaveAddr;
                DataAddr[0] = MemAddL;                
            }
            else if (addressType == 3)
            {                
                // For address 0x2C5, high byte 0x02 has bit 0 clear and bit 1 set, which gives
                // device 0x52, wire byte 0xA4 and word byte 0xC5.
                if (MemAddH.IsBitSet(0)) SlaveAddr = SlaveAddr.SetBit(0); else SlaveAddr = SlaveAddr.ClearBit(0);
                if (MemAddH.IsBitSet(1)) SlaveAddr = SlaveAddr.SetBit(1); else SlaveAddr = SlaveAddr.ClearBit(1);
                SlaveAddr1 = SlaveAddr;
                DataAddr[0] = MemAddL;                
            }
            else if (addressType == 4)
            {               
                // Address 0x7FF gives high byte 0x07, so device 0x57, wire byte 0xAE and word byte
                // 0xFF.
                if (MemAddH.IsBitSet(0)) SlaveAddr = SlaveAddr.SetBit(0); else SlaveAddr = SlaveAddr.ClearBit(0);
                if (MemAddH.IsBitSet(1)) SlaveAddr = SlaveAddr.SetBit(1); else SlaveAddr = SlaveAddr.ClearBit(1);
                if (MemAddH.IsBitSet(2)) SlaveAddr = SlaveAddr.SetBit(2); else SlaveAddr = SlaveAddr.ClearBit(2);
                SlaveAddr1 = SlaveAddr;
                DataAddr[0] = MemAddL;                
            }
            else if (addressType == 5)
            {                
                // The two word bytes are stored low byte first here. ReadI2CCommand sends them
                // high byte first, so address 0x1234 goes out as A0 12 34.
                SlaveAddr1 = SlaveAddr;
                DataAddr[0] = MemAddL;
                DataAddr[1] = MemAddH;
                dataAddrBytes = 2;
            }
            else if (addressType == 6)
            {               
                // Two address bytes, plus address bit 16 in the device address, to reach 128 KiB.
                if (((byte)(address >> 16)).IsBitSet(0)) SlaveAddr = SlaveAddr.SetBit(0); else SlaveAddr = SlaveAddr.ClearBit(0);
                // For address 0x1ABCD, bit 16 is set, giving device 0x51 and wire byte 0xA2,
                // followed by the word bytes AB CD.
                SlaveAddr1 = SlaveAddr;
                DataAddr[0] = MemAddL;
                DataAddr[1] = MemAddH;
                dataAddrBytes = 2;
            }
            
            // Moves the 7-bit address into the upper bits of the wire byte and leaves bit 0 clear.
            // With type 0 and address 0x12, this sends 0x24.
            SlaveAddr1 <<= 1;
            return ReadI2CCommand(0, SlaveAddr1, DataAddr, dataAddrBytes, buffer, pageSize);            
        }        

        /// <summary>
        /// Sends the device byte and word address, then reads readLen bytes into readData, all in
        /// one stream call. Returns readLen when the call reports success, and 0 on failure or when
        /// no known programmer is set. Summing the results therefore counts only successful chunks.
        /// </summary>
        public static int ReadI2CCommand(uint mIndex, byte SlaveAddr, byte[] DataAddr, int dataAddrBytes, byte[] readData, int readLen)
        {
            int ret = 0;
            uint writeLen = 0;
            byte[] writeDat = new byte[4];
            // Only writeLen bytes go out, so the 0xFF fill is never sent. With no address bytes,
            // writeLen is 1 and writeDat[1] is ignored.
            memset(writeDat, 0xff, 4);

            writeDat[0] = SlaveAddr;
            writeDat[1] = DataAddr[0];
            // Two-byte addresses go out high byte first, and DataAddr[1] holds the high byte.
            if (dataAddrBytes > 1)
            {
                writeDat[1] = DataAddr[1];
                writeDat[2] = DataAddr[0];
            }
            writeLen = (uint)dataAddrBytes + 1;

            if (ConnectedProgrammer == 1)
            {
                // readData must have room for readLen bytes.
                if (CH341DLL.CH341StreamI2C(mIndex, writeLen, writeDat, (uint)readLen, readData))
                {
                    ret = readLen;
                }
            }
            else if (ConnectedProgrammer == 7)
            {
                if (CH347DLL.CH347StreamI2C(mIndex, writeLen, writeDat, (uint)readLen, readData))
                {
                    ret = readLen;
                }
            }
            return ret;
        }

        /// <summary>
        /// Writes chipSize bytes from dataStream to the chip in pageSize chunks, starting at
        /// address 0, with each chunk sent as one I2C write frame. The stream is rewound first, so
        /// it must support seeking. label must not be null, because it is written at the end.
        /// </summary>
        public static void WriteI2CChip (Stream dataStream, int chipSize, int addressType, int pageSize, ProgressBar pb, ToolStripLabel label)
        {            
            IsRunning = true;

            if (ConnectedProgrammer == 1)
            {
                CH341DLL.CH341OpenDevice(0);
            }
            else if (ConnectedProgrammer == 7)
            {
                CH347DLL.CH347OpenDevice(0);
                CH347DLL.CH347I2C_Set(0,I2C_Speed);
            }

            dataStream.Position = 0;
            int numoutbytes = 0;
            byte[] IOBuffer = new byte[pageSize];
            long writeAddress = 0;

            if (pb != null)
            {
                pb.Maximum = (chipSize + pageSize - 1) / pageSize;
                pb.Value = 0;
            }

            // The last chunk is trimmed to what remains: a 1000-byte chip in 64-byte pages ends
            // with a 40-byte chunk.
            while (writeAddress < chipSize)
            {
                /*
                 * Make sure we don't overflow the buffer on the last chunk.
                 */

                int MaxChunk = chipSize - (int)writeAddress;

                if (pageSize > MaxChunk)
                    pageSize = MaxChunk;

                /*
                 * Grab the next chunk.
                 */
                dataStream.Read(IOBuffer, 0, pageSize);
                // WriteI2CBlock turns the chunk start into device and word address bytes in the
                // same way ReadI2CBlock does.
                numoutbytes += WriteI2CBlock (addressType, writeAddress, IOBuffer, pageSize);

                writeAddress += pageSize;

                if (pb != null)
                {
                    if (UpdateStatus)
                    {
                        pb.Value += 1;
                        label.Text = "Writing blocks (" + pb.Value.ToString() + " of " + pb.Maximum.ToString() + ") Time elapsed: " + GetElapsedTime(Start, DateTime.Now);
                        Application.DoEvents();
                    }
                    else
                    {
                        UpdateProgress(pb, pb.Value + 1);
                    }
                }

                // A 10 ms pause follows every chunk, using the programmer's own delay call. It
                // comes after the progress update and before the next frame.
                if (ConnectedProgrammer == 1)
                {
                    CH341DLL.CH341SetDelaymS(0, 10);
                }
                else if (ConnectedProgrammer == 7)
                {
                    CH347DLL.CH347I2C_SetDelaymS(0, 10);
                }
            }

            if (ConnectedProgrammer == 1)
            {
                CH341DLL.CH341CloseDevice(0);
            }
            else if (ConnectedProgrammer == 7)
            {
                CH347DLL.CH347CloseDevice(0);
            }

            IsRunning = false;

            label.Text = "Writing finished.";
        }

        /// <summary>
        /// Builds the device and word address exactly as ReadI2CBlock does, then sends the first
        /// pageSize bytes of buffer after them. Addresses above 0xFFFF throw OverflowException,
        /// except with type 6.
        /// </summary>
        public static int WriteI2CBlock(int addressType, long address, byte[] buffer, int pageSize)
        {
            byte SlaveAddr = 0x50;            
            byte SlaveAddr1 = 0x50;            
            byte[] DataAddr = new byte[2];
            int dataAddrBytes = 1;

            ushort Saddress = Convert.ToUInt16(addressType == 6 ? address & 0xFFFF : address);
            byte MemAddH = (byte)((Saddress & 0xFF00) >> 8);
            byte MemAddL = (byte)(Saddress & 0xFF);

            if (addressType == 0)
            {
                // Type 0 puts the address in the device byte, and the data follows that byte
                // directly.
                SlaveAddr1 = MemAddL;
                DataAddr[0] = 00;                
                dataAddrBytes = 0;
            }
            else if (addressType == 1)
            {                
                SlaveAddr1 = SlaveAddr;
                DataAddr[0] = MemAddL;                
            }
            else if (addressType == 2)
            {                
                if (MemAddH.IsBitSet(0)) SlaveAddr = SlaveAddr.SetBit(0); else SlaveAddr = SlaveAddr.ClearBit(0);
                SlaveAddr1 = SlaveAddr;
                DataAddr[0] = MemAddL;                
            }
            else if (addressType == 3)
            {                
                if (MemAddH.IsBitSet(0)) SlaveAddr = SlaveAddr.SetBit(0); else SlaveAddr = SlaveAddr.ClearBit(0);
                if (MemAddH.IsBitSet(1)) SlaveAddr = SlaveAddr.SetBit(1); else SlaveAddr = SlaveAddr.ClearBit(1);
                SlaveAddr1 = SlaveAddr;
                DataAddr[0] = MemAddL;               
            }
            else if (addressType == 4)
            {               
                if (MemAddH.IsBitSet(0)) SlaveAddr = SlaveAddr.SetBit(0); else SlaveAddr = SlaveAddr.ClearBit(0);
                if (MemAddH.IsBitSet(1)) SlaveAddr = SlaveAddr.SetBit(1); else SlaveAddr = SlaveAddr.ClearBit(1);
                if (MemAddH.IsBitSet(2)) SlaveAddr = SlaveAddr.SetBit(2); else SlaveAddr = SlaveAddr.ClearBit(2);
                SlaveAddr1 = SlaveAddr;
                DataAddr[0] = MemAddL;                
            }
            else if (addressType == 5)
            {                
                SlaveAddr1 = SlaveAddr;
                DataAddr[0] = MemAddL;
                DataAddr[1] = MemAddH;
                dataAddrBytes = 2;
            }
            else if (addressType == 6)
            {                
                if (((byte)(address >> 16)).IsBitSet(0)) SlaveAddr = SlaveAddr.SetBit(0); else SlaveAddr = SlaveAddr.ClearBit(0);
                SlaveAddr1 = SlaveAddr;
                DataAddr[0] = MemAddL;
                DataAddr[1] = MemAddH;
                dataAddrBytes = 2;
            }
           
            SlaveAddr1 <<= 1;
            return WriteI2CCommand(0, SlaveAddr1, DataAddr, dataAddrBytes, buffer, pageSize);
        }        

        /// <summary>
        /// Frame layout: device byte, then 0, 1 or 2 word-address bytes (high byte first), then the
        /// data. For example, 16 data bytes with 2 address bytes make a 19-byte frame. Nothing is
        /// read back.
        /// </summary>
        public static int WriteI2CCommand(uint mIndex, byte SlaveAddr, byte[] DataAddr, int dataAddrBytes, byte[] writeData, int writeLen)
        {
            int ret = 0;

            // Sized for the device byte, the address bytes and the data: 1 + dataAddrBytes +
            // writeLen.
            byte[] writeDat = new byte[writeLen + dataAddrBytes + 1];

            writeDat[0] = SlaveAddr;
            // With no address bytes, this slot is overwritten by the first data byte when the data
            // is copied in at index 1.
            writeDat[1] = DataAddr[0];
            if (dataAddrBytes > 1)
            {
                writeDat[1] = DataAddr[1];
                writeDat[2] = DataAddr[0];
            }

            // Data starts right after the address bytes, at index 1, 2 or 3 for 0, 1 or 2 address
            // bytes.
            memcpy(writeDat, dataAddrBytes + 1, writeData, 0, (uint)writeLen);

            uint pLen = (uint)(writeLen + dataAddrBytes + 1);

            // The stream call takes a read buffer, but the read length passed to it is 0.
            byte[] readDat = new byte[256];
            memset(readDat, 0, 256);

            if (ConnectedProgrammer == 1)
            {
                if (CH341DLL.CH341StreamI2C(mIndex, pLen, writeDat, 0, readDat))
                {
                    // Success reports only the data bytes, not the full frame length.
                    ret = writeLen;
                }
            }
            else if (ConnectedProgrammer == 7)
            {
                if (CH347DLL.CH347StreamI2C(mIndex, pLen, writeDat, 0, readDat))
                {
                    ret = writeLen;
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the four ID strings from ReadIdSpiMode25, in the order 9F, 90, AB, 15. Returns
        /// null when no known programmer is set or when CH347 SPI setup fails.
        /// </summary>
        public static string[] ReadSPIChipID()
        {
            string[] chipID = null;

            if (ConnectedProgrammer == 1)
            {
                chipID = ReadSPIChipID341();
            }
            else if (ConnectedProgrammer == 7)
            {
                chipID = ReadSPIChipID347();
            }

            return chipID;           
        }

        /// <summary>
        /// CH341 path: open the device, run StartSpiMode25, read the IDs, run StopSpiMode25, then
        /// close.
        /// </summary>
        public static string[] ReadSPIChipID341()
        {
            string[] chipID = new string[4];

            ChipId idMarkers = new ChipId();

            IsRunning = true;

            CH341DLL.CH341OpenDevice(0);
            StartSpiMode25();

            idMarkers = ReadIdSpiMode25();

            StopSpiMode25();
            CH341DLL.CH341CloseDevice(0);

            IsRunning = false;

            // Each marker array is converted whole by Tools.ByteToHexString.
            chipID[0] = Tools.ByteToHexString(idMarkers.ID9FH);
            chipID[1] = Tools.ByteToHexString(idMarkers.ID90H);
            chipID[2] = Tools.ByteToHexString(idMarkers.IDABH);
            chipID[3] = Tools.ByteToHexString(idMarkers.ID15H);

            return chipID;
        }

        public static string[] ReadSPIChipID347()
        {
            string[] chipID = new string[4];

            ChipId idMarkers = new ChipId();

            IsRunning = true;

            CH347DLL.CH347OpenDevice(0);

            // On a failed init the device is closed again.
            if (!CH347Init())
            {
                CH347DLL.CH347CloseDevice(0);
                IsRunning = false;
                return null;
            }

            // There is no start or stop step here, because CH347Init has already configured SPI.
            idMarkers = ReadIdSpiMode25();

            CH347DLL.CH347CloseDevice(0);

            IsRunning = false;

            chipID[0] = Tools.ByteToHexString(idMarkers.ID9FH);
            chipID[1] = Tools.ByteToHexString(idMarkers.ID90H);
            chipID[2] = Tools.ByteToHexString(idMarkers.IDABH);
            chipID[3] = Tools.ByteToHexString(idMarkers.ID15H);

            return chipID;
        }

        /// <summary>
        /// CH341-only SPI setup: sets the stream mode, waits 50 ms, sends 0xAB as a complete
        /// one-byte transaction, then waits 2 ms. The CH341 paths of the ID, read, write, 25-series
        /// erase, lock and unlock operations run it right after opening.
        /// </summary>
        public static void StartSpiMode25()
        {
            CH341DLL.CH341SetStream(0, 0x81);
            CH341DLL.CH341SetDelaymS(0, 50);       

            SPIWrite(1, 0, 1, new byte[] { 0xAB });    // AB          
            CH341DLL.CH341SetDelaymS(0, 2);         
        }

        /// <summary>
        /// Run before closing on the CH341 paths that used StartSpiMode25; it passes zero for both
        /// pin values of Set_D5_D0.
        /// </summary>
        public static void StopSpiMode25()
        {
            CH341DLL.CH341Set_D5_D0(0, 0x00, 0x00);
        }

        /// <summary>
        /// Runs four ID commands, each as a command write with value 0 followed by a read with
        /// value 1, so every pair forms one transaction. 9F returns 3 bytes. 90 and AB each send
        /// three zero bytes after the opcode and return 2 bytes and 1 byte. 15 returns 2 bytes. The
        /// ChipId arrays must have room for these counts.
        /// </summary>
        public static ChipId ReadIdSpiMode25()
        {
            ChipId markers = new ChipId();
            byte[] pBuffer = new byte[4];

            pBuffer[0] = 0x9F;
            SPIWrite(0, 0, 1, pBuffer); // 9F          

            // A read sends the buffer's contents while the reply fills it, so the buffer is preset
            // before the bytes are clocked in.
            memset(pBuffer, 0xff, 4);
            SPIRead(1, 0, 3, ref pBuffer); // ff ff ff           
            memcpy(markers.ID9FH, 0, pBuffer, 0, 3);

            // Clears the buffer so that bytes 1 to 3 go out as zero after 0x90.
            memset(pBuffer, 0x00, 4);
            pBuffer[0] = 0x90;
            SPIWrite(0, 0, 4, pBuffer); // 90 00 00 00
            SPIRead(1, 0, 2, ref pBuffer);
            memcpy(markers.ID90H, 0, pBuffer, 0, 2);

            memset(pBuffer, 0, 4);
            pBuffer[0] = 0xab;
            SPIWrite(0, 0, 4, pBuffer); // ab 00 00 00
            SPIRead(1, 0, 1, ref pBuffer);
            memcpy(markers.IDABH, 0, pBuffer, 0, 1);

            // Only byte 0 is sent, so the leftover reply bytes in the rest of the buffer do not
            // matter; they are reset to 0xFF just after.
            pBuffer[0] = 0x15;
            SPIWrite(0, 0, 1, pBuffer);             // 15
            memset(pBuffer, 0xff, 4);
            SPIRead(1, 0, 2, ref pBuffer);    // ff ff
            memcpy(markers.ID15H, 0, pBuffer, 0, 2);

            return (markers);
        }

        /// <summary>
        /// Dispatches by programmer and returns null when none is known. pageSize is a string
        /// because it may be SSTB or SSTW as well as a number.
        /// </summary>
        public static byte[] ReadSPIChip(int chipSize, string pageSize, string spiCommand, int otp, ProgressBar pb, ToolStripStatusLabel label)
        {
            byte[] dump = null;

            if (ConnectedProgrammer == 1)
            {
                dump = ReadSPIChip341(chipSize, pageSize, spiCommand, otp, pb, label);
            }
            else if (ConnectedProgrammer == 7)
            {
                dump = ReadSPIChip347(chipSize, pageSize, spiCommand, otp, pb, label);
            }

            return dump;    
        }

        /// <summary>
        /// CH341 wrapper: sets up SPI mode, reads with the routine that matches spiCommand, then
        /// tears down. Any spiCommand other than 25, 45 or 95 leaves dump null, and the label still
        /// reports that reading finished.
        /// </summary>
        public static byte[] ReadSPIChip341(int chipSize, string pageSize, string spiCommand, int otp, ProgressBar pb, ToolStripStatusLabel label)
        {
            byte[] dump = null;           

            IsRunning = true;

            CH341DLL.CH341OpenDevice(0);
            StartSpiMode25();

            switch (spiCommand)
            {
                case "25":
                    {
                        dump = ReadDataSPI25(chipSize, pageSize, spiCommand, otp, pb, label);
                        break;
                    }

                case "45":
                    {
                        dump = ReadDataSPI45(chipSize, pageSize, spiCommand, otp, pb, label);
                        break;
                    }

                case "95":
                    {
                        dump = ReadDataSPI95(chipSize, pageSize, spiCommand, otp, pb, label);
                        break;
                    }

            }

            StopSpiMode25();
            CH341DLL.CH341CloseDevice(0);
            IsRunning = false;

            label.Text = "Reading finished.";

            return dump;            
        }

        /// <summary>
        /// CH347 counterpart: CH347Init replaces the start and stop steps, and a failed init
        /// returns null before anything is read.
        /// </summary>
        public static byte[] ReadSPIChip347(int chipSize, string pageSize, string spiCommand, int otp, ProgressBar pb, ToolStripStatusLabel label)
        {
            byte[] dump = null;

            IsRunning = true;

            CH347DLL.CH347OpenDevice(0);

            if (!CH347Init())
            {
                CH347DLL.CH347CloseDevice(0);
                IsRunning = false;
                return null;
            }

            switch (spiCommand)
            {
                case "25":
                    {
                        dump = ReadDataSPI25(chipSize, pageSize, spiCommand, otp, pb, label);
                        break;
                    }

                case "45":
                    {
                        dump = ReadDataSPI45(chipSize, pageSize, spiCommand, otp, pb, label);
                        break;
                    }

                case "95":
                    {
                        dump = ReadDataSPI95(chipSize, pageSize, spiCommand, otp, pb, label);
                        break;
                    }
            }

            CH347DLL.CH347CloseDevice(0);
            IsRunning = false;

            label.Text = "Reading finished.";

            return dump;
        }

        /// <summary>
        /// Builds the SPI settings from SPI_Speed and applies them to device 0. Every caller here
        /// treats false as fatal: it closes the device, clears IsRunning and returns.
        /// </summary>
        public static bool CH347Init()
        {
            SPI_CONFIG ioConfig = new SPI_CONFIG()
            {
                iMode = 0x02 | 0x01,            // 0 - 1 - 2 - 3, CPOL-CPHA          | 011
                iClock = SPI_Speed,             // 0 (60 Mhz) low - 6 (400 Khz) high | 100
                iByteOrder = 0x01,              // 0 : lsb or 1: msb                 
                iSpiWriteReadInterval = 0,
                iSpiOutDefaultData = 0xFF,
                iChipSelect = 0x00,
                CS1Polarity = 0,
                CS2Polarity = 0,
                iIsAutoDeativeCS = 0,
                iActiveDelay = 0,
                iDelayDeactive = 0
            };

            return CH347DLL.CH347SPI_Init(0, ref ioConfig);
        }

        /// <summary>
        /// Reads chipSize bytes in page-sized chunks, each chunk as its own READ_DATA command at
        /// the chunk's address. SSTB and SSTW read in 2048-byte chunks. Any other non-numeric
        /// pageSize makes int.Parse throw FormatException before any read.
        /// </summary>
        public static byte[] ReadDataSPI25(int chipSize, string pageSize, string spiCommand, int otp, ProgressBar pb, ToolStripStatusLabel label)
        {
            MemoryStream CompleteDump = new MemoryStream();           

            // 0x1000000 is 16 MiB, the most that 3-byte addresses reach. A 32 MiB chip (0x2000000)
            // goes through 4-byte mode. A 16 MiB chip does not, because its top address 0xFFFFFF
            // still fits in 3 bytes.
            int bit32mode = 0x1000000;
            int readedBytes = 0;
            int readPosition = 0; //Kaldigi yer

            int realPageSize =  pageSize == "SSTB" || pageSize == "SSTW" ? 2048 : int.Parse(pageSize);
            
            byte[] IOBuffer = new byte[realPageSize];

            if (pb != null)
            {
                // Rounded up: 1000 bytes in 256-byte chunks gives 4 steps.
                pb.Maximum = (chipSize + realPageSize - 1) / realPageSize;
                pb.Value = 0;
            }

            if (chipSize > bit32mode)
            {
                // 4-byte mode is entered once before the loop and left once after it, so every
                // chunk in between uses Read32BitAddressSPI25.
                Enable4BitMode();
            }

            while (readPosition < chipSize)
            {
                // Trimming realPageSize also shrinks the count written to the dump, so the dump
                // ends exactly at chipSize.
                if(realPageSize > chipSize - readPosition)
                {
                    realPageSize = chipSize - readPosition;
                }
                
                if (chipSize > bit32mode)
                {
                    readedBytes += Read32BitAddressSPI25(readPosition, realPageSize, ref IOBuffer);
                }
                else
                {
                    readedBytes += ReadSPI25(readPosition, realPageSize, ref IOBuffer);
                }
                
                CompleteDump.Write(IOBuffer, 0, realPageSize);

                readPosition += realPageSize;

                if (pb != null)
                {
                    if (UpdateStatus)
                    {
                        pb.Value += 1;
                        label.Text = "Reading blocks (" + pb.Value.ToString() + " of " + pb.Maximum.ToString() + ") Time elapsed: " + GetElapsedTime(Start, DateTime.Now);
                        Application.DoEvents();
                    }
                    else
                    {
                        UpdateProgress(pb, pb.Value + 1);
                    }
                }
            }


            /*
             * Switch back to normal 3-byte addressing.
            */

            if (chipSize > bit32mode)
            {
                Disable4BitMode();
            }

            // ToArray copies the data before the stream is closed.
            byte[] ret = CompleteDump.ToArray();
            CompleteDump.Close();
            CompleteDump.Dispose();            

            return ret;            
        }

        /// <summary>
        /// Five-byte READ_DATA header with the address most significant byte first, sent with value
        /// 0 so that the following read stays in the same transaction. Address 0x01234567 sends 03
        /// 01 23 45 67.
        /// </summary>
        public static int Read32BitAddressSPI25(int address, int pageSize, ref byte[] buffer)
        {
            byte[] cmd = new byte[5];
            cmd[0] = READ_DATA;
            cmd[1] = (byte)((address & 0xFF000000) >> 24);
            cmd[2] = (byte)((address & 0xFF0000) >> 16);
            cmd[3] = (byte)((address & 0xFF00) >> 8);
            cmd[4] = (byte)(address & 0xFF);

            SPIWrite(0, 0, 5, cmd);
            return SPIRead(1, 0, pageSize, ref buffer);
        }

        /// <summary>
        /// Three-byte form, in which address bits above 23 are dropped. Address 0x012345 sends 03
        /// 01 23 45.
        /// </summary>
        public static int ReadSPI25(int address, int pageSize, ref byte[] buffer)
        {
            byte[] cmd = new byte[4];
            cmd[0] = READ_DATA;
            cmd[1] = (byte)((address & 0xFF0000) >> 16);
            cmd[2] = (byte)((address & 0xFF00) >> 8);
            cmd[3] = (byte)(address & 0xFF);

            SPIWrite(0, 0, 4, cmd);
            return SPIRead(1, 0, pageSize, ref buffer);
        }
        
        /// <summary>
        /// Single-byte command that switches 4-byte addressing on (0xB7), sent as its own complete
        /// transaction.
        /// </summary>
        public static void  Enable4BitMode()
        {
            SPIWrite(1, 0, 1, new byte[] { 0xB7 });
        }
        /// <summary>
        /// Counterpart that switches 4-byte addressing off (0xE9), also as one complete
        /// transaction.
        /// </summary>
        public static void Disable4BitMode()
        {
            SPIWrite(1, 0, 1, new byte[] { 0xE9 });
        }

        /// <summary>
        /// WRITE_ENABLE as its own complete transaction, sent before program and erase commands in
        /// the 25 and 95 paths.
        /// </summary>
        public static void EnableWrite()
        {            
            SPIWrite(1, 0, 1, new byte[] { UsbManager.WRITE_ENABLE });
        }

        public static void DisableWrite()
        {            
            SPIWrite(1, 0, 1, new byte[] { UsbManager.WRITE_DISABLE });
        }

        /// <summary>
        /// Same chunk loop as ReadDataSPI25, but using ReadSPI45 and without 4-byte mode.
        /// </summary>
        public static byte[] ReadDataSPI45 (int chipSize, string pageSize, string spiCommand, int otp, ProgressBar pb, ToolStripStatusLabel label)
        {
            MemoryStream CompleteDump = new MemoryStream();            
            int readedBytes = 0;
            int readPosition = 0; //Kaldigi yer

            int realPageSize = pageSize == "SSTB" || pageSize == "SSTW" ? 2048 : int.Parse(pageSize);

            byte[] IOBuffer = new byte[realPageSize];

            if (pb != null)
            {
                pb.Maximum = (chipSize + realPageSize - 1) / realPageSize;
                pb.Value = 0;
            }

            while (readPosition < chipSize)
            {
                /*
                 * Make sure we don't overflow the buffer on the last chunk.
                 */

                int MaxChunk = chipSize - readPosition;

                if (realPageSize > MaxChunk)
                    realPageSize = MaxChunk;

                readedBytes += ReadSPI45(readPosition, realPageSize, ref IOBuffer);
                CompleteDump.Write(IOBuffer, 0, realPageSize);

                readPosition += realPageSize;

                if (pb != null)
                {
                    if (UpdateStatus)
                    {
                        pb.Value += 1;
                        label.Text = "Reading blocks (" + pb.Value.ToString() + " of " + pb.Maximum.ToString() + ") Time elapsed: " + GetElapsedTime(Start, DateTime.Now);
                        Application.DoEvents();
                    }
                    else
                    {
                        UpdateProgress(pb, pb.Value + 1);
                    }
                }
            }
            
            byte[] ret = CompleteDump.ToArray();
            CompleteDump.Close();
            CompleteDump.Dispose();

            return ret;
        }

        /// <summary>
        /// Sends only address bits 8 to 23, with the low byte forced to zero. The read address is
        /// therefore always rounded down to a multiple of 256. The four don't-care bytes that 0xE8
        /// takes before its data follow the address.
        /// </summary>
        public static int ReadSPI45(int address, int pageSize, ref byte[] buffer)
        {           
            byte[] cmd = new byte[8];
            cmd[0] = 0xE8;
            cmd[1] = (byte)((address & 0xFF0000) >> 16);
            cmd[2] = (byte)((address & 0xFF00) >> 8);
            cmd[3] = 0x00;

            SPIWrite(0, 0, 8, cmd);
            return SPIRead(1, 0, pageSize, ref buffer);
        }


        /// <summary>
        /// Same chunk loop again, passing chipSize on so that ReadSPI95 can choose the address
        /// width.
        /// </summary>
        public static byte[] ReadDataSPI95(int chipSize, string pageSize, string spiCommand, int otp, ProgressBar pb, ToolStripStatusLabel label)
        {
            MemoryStream CompleteDump = new MemoryStream();
            int readedBytes = 0;
            int readPosition = 0; //Kaldigi yer

            int realPageSize = pageSize == "SSTB" || pageSize == "SSTW" ? 2048 : int.Parse(pageSize);

            byte[] IOBuffer = new byte[realPageSize];

            if (pb != null)
            {
                pb.Maximum = (chipSize + realPageSize - 1) / realPageSize;
                pb.Value = 0;
            }

            while (readPosition < chipSize)
            {
                /*
                 * Make sure we don't overflow the buffer on the last chunk.
                 */

                int MaxChunk = chipSize - readPosition;

                if (realPageSize > MaxChunk)
                    realPageSize = MaxChunk;

                readedBytes += ReadSPI95(readPosition, realPageSize, chipSize, ref IOBuffer);
                CompleteDump.Write(IOBuffer, 0, realPageSize);

                readPosition += realPageSize;

                if (pb != null)
                {
                    if (UpdateStatus)
                    {
                        pb.Value += 1;
                        label.Text = "Reading blocks (" + pb.Value.ToString() + " of " + pb.Maximum.ToString() + ") Time elapsed: " + GetElapsedTime(Start, DateTime.Now);
                        Application.DoEvents();
                    }
                    else
                    {
                        UpdateProgress(pb, pb.Value + 1);
                    }
                }
            }

            byte[] ret = CompleteDump.ToArray();
            CompleteDump.Close();
            CompleteDump.Dispose();

            return ret;

        }

        /// <summary>
        /// Address width by chip size: under 512 bytes uses 1 byte; 512 bytes uses 1 byte with the
        /// offset reduced by 256 and opcode 0x0B for the upper half; up to 64 KiB uses 2 bytes;
        /// larger chips use 3 bytes. A chipSize of 0 or less leaves cmdLen at 0, so only the read
        /// is performed.
        /// </summary>
        public static int ReadSPI95(int address, int pageSize, int chipSize, ref byte[] buffer)
        {
            byte[] cmd = new byte[4];
            cmd[0] = READ_DATA;
            int cmdLen = 0;

            // For example, chipSize 256 and address 0x40 send 03 40.
            if (chipSize < 512)
            {
                cmd[1] = (byte)(address);
                cmdLen = 2;
            }
            else if(chipSize == 512)
            {
                if (address < 256)
                {
                    cmd[1] = (byte)(address);
                }
                else
                {
                    // For example, address 300 becomes 44. As in WriteSPI95, the upper half takes
                    // its own opcode, with A8 set.
                    cmd[0] = 0x0B;
                    cmd[1] = (byte)(address - 256);
                }
                cmdLen = 2;
            }
            else if (chipSize > 512 && chipSize <= 65536)
            {               
                // chipSize 4096 and address 0x1A0 send 03 01 A0.
                cmd[1] = (byte)((address & 0xFF00) >> 8);
                cmd[2] = (byte)(address & 0xFF);
                cmdLen = 3;
            }
            else if (chipSize > 65536)
            {
                // chipSize 131072 and address 0x12345 send 03 01 23 45.
                cmd[1] = (byte)((address & 0xFF0000) >> 16);
                cmd[2] = (byte)((address & 0xFF00) >> 8);
                cmd[3] = (byte)(address & 0xFF);
                cmdLen = 4;
            }

            // The first cmdLen header bytes go out with value 0, and the read that follows ends
            // the transaction.
            SPIWrite(0, 0, cmdLen, cmd);
            return SPIRead(1, 0, pageSize, ref buffer);
        }

        /// <summary>
        /// Opens and prepares the programmer, rewinds the stream, runs the writer that matches
        /// spiCommand, then closes. The CH341 path adds a 50 ms wait after StartSpiMode25. The
        /// stream must support seeking. An unknown spiCommand writes nothing but still reports that
        /// writing finished.
        /// </summary>
        public static void  WriteSPIChip(Stream stream, int chipSize, string pageSize, string spiCommand, int otp, ProgressBar pb, ToolStripStatusLabel label)
        {
            IsRunning = true;

            if (ConnectedProgrammer == 1)
            {
                CH341DLL.CH341OpenDevice(0);
                StartSpiMode25();
                CH341DLL.CH341SetDelaymS(0, 50);
            }
            else if (ConnectedProgrammer == 7)
            {
                CH347DLL.CH347OpenDevice(0);
                if (!CH347Init())
                {                    
                    CH347DLL.CH347CloseDevice(0);
                    IsRunning = false;
                    return;
                }                    
            }
           
            // Rewinding means the whole stream is written even if the caller has already read from
            // it.
            stream.Position = 0;

            switch (spiCommand)
            {
                case "25":
                    {
                        WriteDataSPI25(stream, chipSize, pageSize, spiCommand, otp, pb, label);
                        break;
                    }
                case "45":
                    {
                        WriteDataSPI45(stream, chipSize, pageSize, spiCommand, otp, pb, label);
                        break;
                    }
                case "95":
                    {
                        WriteDataSPI95(stream, chipSize, pageSize, spiCommand, otp, pb, label);
                        break;
                    }
            }

            if(ConnectedProgrammer == 1)
            {
                StopSpiMode25();
                CH341DLL.CH341CloseDevice(0);
            }
            else if(ConnectedProgrammer == 7)
            {
                CH347DLL.CH347CloseDevice(0);
            }
           
            IsRunning = false;

            label.Text = "Writing finished.";
            
        }

        /// <summary>
        /// Writes the whole stream from address 0, looping to stream.Length rather than to
        /// chipSize. Numeric page sizes use PAGE_PROGRAM for each chunk. SSTB and SSTW send the
        /// first byte or word with a 3-byte address, and every later one with only the opcode.
        /// After every chunk, the loop waits until BusySPI25 reports not busy.
        /// </summary>
        public static void WriteDataSPI25(Stream stream, int chipSize, string pageSize, string spiCommand, int otp, ProgressBar pb, ToolStripStatusLabel label)
        {
            int bit32mode = 0x1000000;
           
            int readPosition = 0; //Kaldigi yer
           
            // The SST modes program one byte (SSTB) or one word (SSTW) per transfer.
            int realPageSize = pageSize == "SSTB" ? 1 : pageSize == "SSTW" ? 2 : int.Parse(pageSize);

            byte[] IOBuffer = new byte[realPageSize];

            // The stream length, cast to int, bounds both the loop and the progress range.
            int stc = (int)stream.Length; //Toplam byte say sini alir aslnda

            if (pb != null)
            {
                // An empty stream gives 0. The clamp to 1 keeps a nonzero range.
                pb.Maximum = (stc + realPageSize - 1) / realPageSize;
                if(pb.Maximum == 0)
                {
                    pb.Maximum = 1;
                }
                pb.Value = 0;
            }

            if (chipSize > bit32mode)
            {
                Enable4BitMode();
            }

            while (readPosition < stc)
            {

                // Reads as (SST mode and first chunk) or numeric page size. Numeric sizes enable
                // writing before every chunk, while the SST modes do so only before the first,
                // because WriteSPISSTB and WriteSPISSTW enable writing themselves for each later
                // transfer.
                if ((pageSize == "SSTB" || pageSize == "SSTW") && readPosition == 0 || int.TryParse(pageSize, out _))
                {
                    EnableWrite();
                }

                // The last chunk is trimmed to what remains: 1000 bytes in 256-byte pages end with
                // a 232-byte chunk.
                if (stc - readPosition < realPageSize)
                    realPageSize = stc - readPosition;

                stream.Read(IOBuffer, 0, realPageSize);

                if(pageSize == "SSTB")
                {
                    if (readPosition == 0)
                    {
                        // The first SST transfer carries start address 0 and the first byte. Later
                        // transfers send no address at all.
                        WriteSPI25(0xAF, readPosition, realPageSize, IOBuffer);
                    }
                    else
                    {
                        // With realPageSize 1, each later byte goes out as 0xAF plus IOBuffer[0],
                        // after its own write enable.
                        WriteSPISSTB(0xAF, IOBuffer[0]);
                    }
                }
                else if(pageSize == "SSTW")
                {
                    if (readPosition == 0)
                    {
                        WriteSPI25(0xad, readPosition, realPageSize, IOBuffer);
                    }
                    else
                    {
                        // Later words go out as 0xAD plus the chunk's two bytes, after their own
                        // write enable.
                        WriteSPISSTW(0xad, IOBuffer[0], IOBuffer[1]);
                    }
                }
                else if (chipSize > bit32mode)
                {
                    // PAGE_PROGRAM with a 4-byte address, because 4-byte mode was enabled above.
                    Write32BitAddressSPI25(PAGE_PROGRAM, readPosition, realPageSize, IOBuffer);
                }
                else
                {
                    WriteSPI25(PAGE_PROGRAM, readPosition, realPageSize, IOBuffer);
                }

                // Polls the status register until it reports not busy, pumping messages between
                // polls.
                while (BusySPI25())
                    Application.DoEvents();

                readPosition += realPageSize;

                if (pb != null)
                {
                    if (UpdateStatus)
                    {
                        pb.Value += 1;                        
                        label.Text = "Writing blocks (" + pb.Value.ToString() + " of " + pb.Maximum.ToString() + ") Time elapsed: " + GetElapsedTime(Start, DateTime.Now);
                        Application.DoEvents();
                    }
                    else
                    {
                        UpdateProgress(pb, pb.Value + 1);
                    }
                }
            } //End while

            // Leaves 4-byte mode before the final WRITE_DISABLE, matching the entry made before
            // the loop.
            if (chipSize > bit32mode)
            {
                Disable4BitMode();
            }
            DisableWrite();   
            
        }

        /// <summary>
        /// Sends operationCode with a 3-byte address, with write enable before it and write disable
        /// after it, each as its own transaction. Returns the SPIWrite result: 4 on success, 0 on
        /// failure, -1 with no known programmer. It does not wait for the erase to finish.
        /// </summary>
        public static int Erase4KSPI25(byte operationCode, int address)
        {
            EnableWrite();
            byte[] setAdd = new byte[4];

            setAdd[0] = operationCode;
            setAdd[1] = (byte)((address & 0xFF0000) >> 16);
            setAdd[2] = (byte)((address & 0xFF00) >> 8);
            setAdd[3] = (byte)(address & 0xFF);

            int outBytes = SPIWrite(1, 0, 4, setAdd);
            DisableWrite();
            if (ConnectedProgrammer == 1)
            {
                CH341DLL.CH341SetDelaymS(0, 2);
            }

            return outBytes;
        }

        /// <summary>
        /// Sends operationCode and a 3-byte address with value 0, then the data with value 1, so
        /// header and data form one transaction. Returns only the count from the data write
        /// (bufferLen, 0 or -1). The 2 ms pause applies to CH341 only.
        /// </summary>
        public static int WriteSPI25(byte operationCode, int address, int bufferLen, byte[] buffer)
        {
            byte[] setAdd = new byte[4];
            setAdd[0] = operationCode;
            setAdd[1] = (byte)((address & 0xFF0000) >> 16);
            setAdd[2] = (byte)((address & 0xFF00) >> 8);
            setAdd[3] = (byte)(address & 0xFF);

            SPIWrite(0, 0, 4, setAdd);

            int outBytes = SPIWrite(1, 0, bufferLen, buffer);
            if (ConnectedProgrammer == 1)
            {
                CH341DLL.CH341SetDelaymS(0, 2);
            }
            return outBytes;
        }

        /// <summary>
        /// Sends operationCode and a 4-byte address as one transaction; no write enable is sent in
        /// this method.
        /// </summary>
        public static int Erase4K32BitAddressSPI25(byte operationCode, int address)
        {
            byte[] setAdd = new byte[5];
            setAdd[0] = operationCode;

            setAdd[1] = (byte)((address & 0xFF000000) >> 24);
            setAdd[2] = (byte)((address & 0xFF0000) >> 16);
            setAdd[3] = (byte)((address & 0xFF00) >> 8);
            setAdd[4] = (byte)(address & 0xFF);

            int outBytes = SPIWrite(1, 0, setAdd.Length, setAdd);
            if (ConnectedProgrammer == 1)
            {
                CH341DLL.CH341SetDelaymS(0, 2);
            }

            return outBytes;
        }

        /// <summary>
        /// 4-byte-address form of WriteSPI25, with the address most significant byte first:
        /// 0x01000100 goes out as 01 00 01 00.
        /// </summary>
        public static int Write32BitAddressSPI25(byte operationCode, int address, int bufferLen, byte[] buffer)
        {
            byte[] setAdd = new byte[5];
            setAdd[0] = operationCode;

            setAdd[1] = (byte)((address & 0xFF000000) >> 24);
            setAdd[2] = (byte)((address & 0xFF0000) >> 16);
            setAdd[3] = (byte)((address & 0xFF00) >> 8);
            setAdd[4] = (byte)(address & 0xFF);           

            SPIWrite(0, 0, setAdd.Length, setAdd);
            int outBytes = SPIWrite(1, 0, bufferLen, buffer);
            if (ConnectedProgrammer == 1)
            {
                CH341DLL.CH341SetDelaymS(0, 2);
            }
            return outBytes;               
        }

        /// <summary>
        /// Enables writing, then sends the opcode and one data byte as one transaction. Subtracting
        /// 1 for the opcode gives 1 on success, -1 on failure and -2 with no known programmer.
        /// </summary>
        public static int WriteSPISSTB(byte operationCode, byte data)
        {
            EnableWrite();
            int outBytes = SPIWrite(1, 0, 2, new byte[] { operationCode, data }) - 1;
            return outBytes;
        }

        /// <summary>
        /// Same for a two-byte word: 2 on success, -1 on failure, -2 with no known programmer.
        /// </summary>
        public static int WriteSPISSTW(byte operationCode, byte data1, byte data2)
        {
            EnableWrite();
            int outBytes = SPIWrite(1, 0, 3, new byte[] { operationCode, data1, data2 }) - 1;
            return outBytes;
        }

        /// <summary>
        /// Reads status register 1 and reports its bit 0. BitArray index 0 is the least significant
        /// bit, so 0x03 reads as busy and 0x02 does not.
        /// </summary>
        public static bool BusySPI25()
        {
            byte[] register = new byte[1] { 0xff };

            ReadRegisterSPI25(ref register, READ_STATUS_REG1);

            BitArray regBit = new BitArray(register);

            return regBit[0];
        }

        /// <summary>
        /// Sends EWSR as one complete transaction, then operationCode and one register byte as
        /// another. A call with two byte arguments binds to this overload rather than the
        /// three-argument one, because C# prefers the candidate that needs no default.
        /// LockSPIChip25 relies on this to pass 0x11 as the opcode.
        /// </summary>
        public static void WriteRegisterSPI25(byte register, byte operationCode = 0x01)
        {
            byte[] buffer = new byte[2];

            SPIWrite(1, 0, 1, new byte[] { EWSR });

            /* Reset Status Bit */
            buffer[0] = operationCode;
            buffer[1] = register;
            SPIWrite(1, 0, 2, buffer);
        }

        /// <summary>
        /// Two-register form: EWSR, then operationCode followed by register1 and register2 in one
        /// transaction.
        /// </summary>
        public static void WriteRegisterSPI25(byte register1, byte register2, byte operationCode = 0x01)
        {
            byte[] buffer = new byte[3];

            SPIWrite(1, 0, 1, new byte[] { EWSR });

            /* Reset Status Bit */
            buffer[0] = operationCode;
            buffer[1] = register1;
            buffer[2] = register2;
            SPIWrite(1, 0, 3, buffer);
        }

        /// <summary>
        /// Sends the opcode with value 0, then reads one byte with value 1; returns 1 on success.
        /// </summary>
        public static int ReadRegisterSPI25(ref byte[] register, byte operationCode = 0x05)
        {
            SPIWrite(0, 0, 1, new byte[] { operationCode });
            return SPIRead(1, 0, 1, ref register);
        }

        /// <summary>
        /// Writes chipSize / realPageSize whole pages from the stream, with readPosition counting
        /// pages rather than bytes. chipSize 1000 with 264-byte pages writes 3 pages, 792 bytes.
        /// Only numeric page sizes parse, and BusySPI45 is polled after every page.
        /// </summary>
        public static void WriteDataSPI45(Stream stream, int chipSize, string pageSize, string spiCommand, int otp, ProgressBar pb, ToolStripStatusLabel label)
        {
            int numoutbytes = 0;
            int readPosition = 0;

            int realPageSize = int.Parse(pageSize);
            
            byte[] IOBuffer = new byte[realPageSize];

            if (pb != null)
            {
                // Not rounded up, so the range matches the page count the loop uses.
                pb.Maximum = chipSize / realPageSize;
                pb.Value = 0;
            }

            while (readPosition < chipSize / realPageSize)
            {
                stream.Read(IOBuffer, 0, realPageSize);
                // WriteSPI45 takes the page's byte address.
                numoutbytes += WriteSPI45(readPosition * realPageSize, realPageSize, IOBuffer);

                while (BusySPI45())
                    Application.DoEvents();

                readPosition++;

                if (pb != null)
                {
                    if (UpdateStatus)
                    {
                        pb.Value += 1;
                        label.Text = "Writing blocks (" + pb.Value.ToString() + " of " + pb.Maximum.ToString() + ") Time elapsed: " + GetElapsedTime(Start, DateTime.Now);
                        Application.DoEvents();
                    }
                    else
                    {
                        UpdateProgress(pb, pb.Value + 1);
                    }
                }
            } //End while
            
        }

        /// <summary>
        /// Sends 0x82 with address bits 8 to 23 and a zero low byte, as ReadSPI45 does, then the
        /// page in the same transaction.
        /// </summary>
        public static int WriteSPI45(int address, int pageSize, byte[] buffer)
        {
            byte[] cmd = new byte[4];
            cmd[0] = 0x82;
            cmd[1] = (byte)((address & 0xFF0000) >> 16);
            cmd[2] = (byte)((address & 0xFF00) >> 8);
            cmd[3] = 0x00;

            SPIWrite(0, 0, 4, cmd);

            int outBytes = SPIWrite(1, 0, pageSize, buffer);
            CH341DLL.CH341SetDelaymS(0, 2);
                       
            return outBytes;
        }

        /// <summary>
        /// Status register 0xD7, where bit 7 set means ready, so the chip is busy while it is clear.
        /// </summary>
        public static bool BusySPI45()
        {
            byte[] register = new byte[1];

            ReadRegisterSPI45(ref register, 0xD7);

            BitArray regBit = new BitArray(register);

            return !regBit[7];
        }

        /// <summary>
        /// Same transaction shape as ReadRegisterSPI25, with 0xD7 as the default opcode.
        /// </summary>
        public static int ReadRegisterSPI45(ref byte[] register, byte operationCode = 0xD7)
        {
            SPIWrite(0, 0, 1, new byte[] { operationCode });
            return SPIRead(1, 0, 1, ref register);
        }

        /// <summary>
        /// Writes chipSize bytes from the stream in page chunks, sending a write enable before each
        /// chunk and polling BusySPI25 after it. The loop is bounded by chipSize, not by the stream
        /// length.
        /// </summary>
        public static void WriteDataSPI95(Stream stream, int chipSize, string pageSize, string spiCommand, int otp, ProgressBar pb, ToolStripStatusLabel label)
        {
            int numoutbytes = 0;
            int readPosition = 0;

            int realPageSize = int.Parse(pageSize);

            byte[] IOBuffer = new byte[realPageSize];

            if (pb != null)
            {
                pb.Maximum = (chipSize + realPageSize - 1) / realPageSize;
                pb.Value = 0;
            }

            while (readPosition < chipSize)
            {
                EnableWrite();
                if (chipSize - readPosition < realPageSize)
                    realPageSize = chipSize - readPosition;

                stream.Read(IOBuffer, 0, realPageSize);
                numoutbytes += WriteSPI95(readPosition, realPageSize, chipSize, IOBuffer);
                while (BusySPI25())
                    Application.DoEvents();
                readPosition += realPageSize;

                if (pb != null)
                {
                    if (UpdateStatus)
                    {
                        pb.Value += 1;                        
                        label.Text = "Writing blocks (" + pb.Value.ToString() + " of " + pb.Maximum.ToString() + ") Time elapsed: " + GetElapsedTime(Start, DateTime.Now);
                        Application.DoEvents();
                    }
                    else
                    {
                        UpdateProgress(pb, pb.Value + 1);
                    }
                }
            }

            DisableWrite();
           
        }

        /// <summary>
        /// Uses the same address widths as ReadSPI95 with PAGE_PROGRAM, except that on a 512-byte
        /// chip the upper half uses opcode 0x0A with the offset less 256. Address 384 sends 0A 80.
        /// A chipSize of 0 or less sends an empty header.
        /// </summary>
        public static int WriteSPI95(int address, int pageSize, int chipSize, byte[] buffer)
        {
            byte[] cmd = new byte[4];

            int cmdLen = 0;

            if (chipSize < 512)
            {
                cmd[0] = PAGE_PROGRAM;
                cmd[1] = (byte)(address);
                cmdLen = 2;
            }
            else if (chipSize == 512)
            {
                if (address < 256)
                {
                    cmd[0] = PAGE_PROGRAM;
                    cmd[1] = (byte)(address);
                }
                else
                {
                    cmd[0] = 0x0A;
                    cmd[1] = (byte)(address - 256);

                }
                cmdLen = 2;
            }
            else if (chipSize > 512 && chipSize <= 65536)
            {
                cmd[0] = PAGE_PROGRAM;
                cmd[1] = (byte)((address & 0xFF00) >> 8);
                cmd[2] = (byte)(address & 0xFF);
                cmdLen = 3;
            }
            else if (chipSize > 65536)
            {
                cmd[0] = PAGE_PROGRAM;
                cmd[1] = (byte)((address & 0xFF0000) >> 16);
                cmd[2] = (byte)((address & 0xFF00) >> 8);
                cmd[3] = (byte)(address & 0xFF);
                cmdLen = 4;
            }

            SPIWrite(0, 0, cmdLen, cmd);
            // The data follows in the same transaction, and only its count is returned.
            int outBytes = SPIWrite(1, 0, pageSize, buffer);
            if (ConnectedProgrammer == 1)
            {
                CH341DLL.CH341SetDelaymS(0, 2);
            }

            return outBytes;
        }

        /// <summary>
        /// Raw transfer with no chip-select steps, dispatched by programmer; returns -1 when none
        /// is known.
        /// </summary>
        public static int SPIWrite(int bufferLen, byte[] buffer)
        {
            int ret = -1;
            if (ConnectedProgrammer == 1)
            {         
                ret = SPIWriteCH341(bufferLen, buffer);
            }
            else if (ConnectedProgrammer == 7)
            {                
                ret = SPIWriteCH347(bufferLen, buffer);
            }
            return ret;
        }

        /// <summary>
        /// Returns bufferLen when the stream call succeeds, otherwise 0.
        /// </summary>
        public static int SPIWriteCH341(int bufferLen, byte[] buffer)
        {
            int actualLen = 0;
            
            if (!CH341DLL.CH341StreamSPI4(0, 0, (uint)bufferLen, buffer))
            {
                actualLen = 0;
            }
            else
            {
                actualLen = bufferLen;
            }

            return actualLen;
        }

        public static int SPIWriteCH347(int bufferLen, byte[] buffer)
        {
            int actualLen = 0;

            if (!CH347DLL.CH347StreamSPI4(0, 0, (uint)bufferLen, buffer))
            {
                actualLen = 0;
            }
            else
            {
                actualLen = bufferLen;
            }

            return actualLen;
        }

        /// <summary>
        /// Raw read counterpart, with the same return values.
        /// </summary>
        public static int SPIRead(int bufferLen, ref byte[] buffer)
        {
            int ret = -1;
            if (ConnectedProgrammer == 1)
            {
                ret = SPIReadCH341(bufferLen, ref buffer);
            }
            else if (ConnectedProgrammer == 7)
            {                
                ret = SPIReadCH347(bufferLen, ref buffer);
            }
            return ret;
        }

        /// <summary>
        /// Same stream call as the write: the buffer's bytes go out while the reply replaces them.
        /// </summary>
        public static int SPIReadCH341(int bufferLen, ref byte[] buffer)
        {
            int actualLen = 0;
           
            if(!CH341DLL.CH341StreamSPI4(0, 0, (uint)bufferLen, buffer))
            {
                actualLen = 0;
            }
            else
            {
                actualLen = bufferLen;
            }             
            
            return actualLen;
        }

        public static int SPIReadCH347(int bufferLen, ref byte[] buffer)
        {
            int actualLen = 0;

            if (!CH347DLL.CH347StreamSPI4(0, 0, (uint)bufferLen, buffer))
            {
                actualLen = 0;
            }
            else
            {
                actualLen = bufferLen;
            }

            return actualLen;
        }

        /// <summary>
        /// value 1 ends the transaction after this transfer, and value 0 leaves it open so that the
        /// next call continues it. Commands go out with 0, and their data or reply with 1. Returns
        /// -1 with no known programmer.
        /// </summary>
        public static int SPIWrite(int value, int index, int bufferLen, byte[] buffer)
        {
            int ret = -1;
            if (ConnectedProgrammer == 1)
            {
                ret = SPIWrite341(value, index, bufferLen, buffer);
            }
            else if (ConnectedProgrammer == 7)
            {                
                ret = SPIWrite347(value, index, bufferLen, buffer);
            }
            return ret;
        }

        /// <summary>
        /// Calls Set_D5_D0 before the transfer and, for value 1, again after it with data 0x01,
        /// closing the transaction that the first call opened.
        /// </summary>
        public static int SPIWrite341(int value, int index, int bufferLen, byte[] buffer)
        {
            int actualLen = 0;

            CH341DLL.CH341Set_D5_D0(0, 0x29, 0x00);
           
            if (!CH341DLL.CH341StreamSPI4(0, 0, (uint)bufferLen, buffer))
            {
                actualLen = 0;
            }
            else
            {
                actualLen = bufferLen;
            }

            if (value == 1)
                CH341DLL.CH341Set_D5_D0(0, 0x29, 0x01);

            return actualLen;
        }

        /// <summary>
        /// CH347 form: SetChipSelect with third argument 0 before the transfer and, for value 1,
        /// with 1 after it.
        /// </summary>
        public static int SPIWrite347(int value, int index, int bufferLen, byte[] buffer)
        {
            int actualLen = 0;

            CH347DLL.CH347SPI_SetChipSelect(0, 1, 0, 0, 0, 0);

            if (!CH347DLL.CH347StreamSPI4(0, 0, (uint)bufferLen, buffer))
            {
                actualLen = 0;
            }
            else
            {
                actualLen = bufferLen;
            }

            if (value == 1)
                CH347DLL.CH347SPI_SetChipSelect(0, 1, 1, 0, 0, 0);

            return actualLen;
        }

        /// <summary>
        /// Reading counterpart of the four-argument SPIWrite, with the same value rule and return
        /// values.
        /// </summary>
        public static int SPIRead(int value, int index, int bufferLen, ref byte[] buffer)
        {
            int ret = -1;
            if (ConnectedProgrammer == 1)
            {
                ret = SPIRead341(value, index, bufferLen, ref buffer);
            }
            else if (ConnectedProgrammer == 7)
            {                
                ret = SPIRead347(value, index, bufferLen, ref buffer);
            }
            return ret;
        }

        /// <summary>
        /// Same pin steps as SPIWrite341, around a stream call whose reply fills buffer.
        /// </summary>
        public static int SPIRead341(int value, int index, int bufferLen, ref byte[] buffer)
        {
            int actualLen = 0;          
            
            CH341DLL.CH341Set_D5_D0(0, 0x29, 0x00);
           
            if (!CH341DLL.CH341StreamSPI4(0, 0, (uint)bufferLen, buffer))
            {
                actualLen = 0;
            }
            else
            {
                actualLen = bufferLen;
            }
            
            if (value == 1)
                CH341DLL.CH341Set_D5_D0(0, 0x29, 0x01);

            return actualLen;
        }

        public static int SPIRead347(int value, int index, int bufferLen, ref byte[] buffer)
        {
            int actualLen = 0;

            CH347DLL.CH347SPI_SetChipSelect(0, 1, 0, 0, 0, 0);

            if (!CH347DLL.CH347StreamSPI4(0, 0, (uint)bufferLen, buffer))
            {
                actualLen = 0;
            }
            else
            {
                actualLen = bufferLen;
            }

            if (value == 1)
                CH347DLL.CH347SPI_SetChipSelect(0, 1, 1, 0, 0, 0);

            return actualLen;
        }

        /// <summary>
        /// Whole-chip erase for 25-series chips. One write enable is followed by 0x62, 0x60 and
        /// CHIP_ERASE, each sent as its own complete one-byte transaction. Then comes a busy wait
        /// and a write disable.
        /// </summary>
        public static void EraseSPIChip25(ToolStripStatusLabel label)
        {
            IsRunning = true;

            if (ConnectedProgrammer == 1)
            {
                CH341DLL.CH341OpenDevice(0);
                StartSpiMode25();
            }
            else if (ConnectedProgrammer == 7)
            {
                CH347DLL.CH347OpenDevice(0);
                if (!CH347Init())
                {                    
                    CH347DLL.CH347CloseDevice(0);
                    IsRunning = false;
                    return;
                }                    
            }
            
            EnableWrite();
            SPIWrite(1, 0, 1, new byte[] { 0x62 });
            SPIWrite(1, 0, 1, new byte[] { 0x60 });
            SPIWrite(1, 0, 1, new byte[] { CHIP_ERASE });

            // This wait does not pump messages; it rewrites the label on each poll through
            // UpdateLabel. label must sit on a ToolStrip, because GetCurrentParent supplies it.
            while (BusySPI25())
            {
                UpdateLabel(label.GetCurrentParent(), label, "Chip earsing in progress.");
            }
                

            DisableWrite();

            if (ConnectedProgrammer == 1)
            {
                StopSpiMode25();
                CH341DLL.CH341CloseDevice(0);
            }
            else if (ConnectedProgrammer == 7)
            {
                CH347DLL.CH347CloseDevice(0);
            }
            
            IsRunning = false;
            label.Text = "Chip is earsed successfully.";
            
        }

        /// <summary>
        /// Sends the four bytes C7 94 80 9A as one transaction, then waits on BusySPI45 with the
        /// same label updates as EraseSPIChip25.
        /// </summary>
        public static void EraseSPIChip45(ToolStripStatusLabel label)
        {
            IsRunning = true;

            if (ConnectedProgrammer == 1)
            {
                CH341DLL.CH341OpenDevice(0);
            }
            else if (ConnectedProgrammer == 7)
            {
                CH347DLL.CH347OpenDevice(0);
                if (!CH347Init())
                {                    
                    CH347DLL.CH347CloseDevice(0);
                    IsRunning = false;
                    return;
                }                    
            }

            SPIWrite(1, 0, 4, new byte[] { 0xC7, 0x94, 0x80, 0x9A });

            while (BusySPI45())
            {
                UpdateLabel(label.GetCurrentParent(), label, "Chip earsing in progress.");
            }
            
            if (ConnectedProgrammer == 1)
            {
                CH341DLL.CH341CloseDevice(0);
            }
            else if (ConnectedProgrammer == 7)
            {
                CH347DLL.CH347CloseDevice(0);
            }
            IsRunning = false;

            label.Text = "Chip is earsed successfully.";
        }

        /// <summary>
        /// Formats the span as hh:mm:ss from its Hours, Minutes and Seconds parts, leaving days
        /// out. 1 h 2 min 5 s shows as 01:02:05, and 1 day 2 h 3 min 4 s shows as 02:03:04.
        /// </summary>
        public static string GetElapsedTime(DateTime from, DateTime to)
        {
            TimeSpan ts = to.Subtract(from);
            return String.Format("{0,2:D2}:{1,2:D2}:{2,2:D2}", ts.Hours, ts.Minutes, ts.Seconds);
        }

        /// <summary>
        /// Reads a register with opcode 0x15 and sets its bit 2. It then sends EWSR and writes the
        /// register back with opcode 0x11, sends 0x7E, and waits until not busy.
        /// </summary>
        public static void LockSPIChip25(ToolStripStatusLabel label)
        {
            IsRunning = true;

            if (ConnectedProgrammer == 1)
            {
                CH341DLL.CH341OpenDevice(0);
                StartSpiMode25();
            }
            else if (ConnectedProgrammer == 7)
            {
                CH347DLL.CH347OpenDevice(0);
                if (!CH347Init())
                {                   
                    CH347DLL.CH347CloseDevice(0);
                    IsRunning = false;
                    return;
                }                    
            }

            byte[] BPbits = new byte[1] { 0xff };
            ReadRegisterSPI25(ref BPbits, 0x15);
            BitArray regBit = new BitArray(BPbits);
            // BitArray index 2 is mask 0x04: 0x00 becomes 0x04 and 0x41 becomes 0x45.
            regBit[2] = true;
            regBit.CopyTo(BPbits, 0);

            EnableWrite();
            // Two byte arguments bind to the single-register overload, so 0x11 is the opcode and
            // BPbits[0] the data.
            WriteRegisterSPI25(BPbits[0], 0x11);
            SPIWrite(1, 0, 1, new byte[] { 0x7E });

            while (BusySPI25())
            {
                UpdateLabel(label.GetCurrentParent(), label, "Chip locking in progress.");
            }

            DisableWrite();

            if (ConnectedProgrammer == 1)
            {
                StopSpiMode25();
                CH341DLL.CH341CloseDevice(0);
            }
            else if (ConnectedProgrammer == 7)
            {
                CH347DLL.CH347CloseDevice(0);
            }
            IsRunning = false;
            label.Text = "Chip is locked successfully.";
        }

        /// <summary>
        /// Write enable, then the single byte 0x98 as one transaction, a busy wait with label
        /// updates, and a write disable.
        /// </summary>
        public static void UnlockSPIChip25(ToolStripStatusLabel label)
        {
            IsRunning = true;

            if (ConnectedProgrammer == 1)
            {
                CH341DLL.CH341OpenDevice(0);
                StartSpiMode25();
            }
            else if (ConnectedProgrammer == 7)
            {
                CH347DLL.CH347OpenDevice(0);
                if (!CH347Init())
                {                    
                    CH347DLL.CH347CloseDevice(0);
                    IsRunning = false;
                    return;
                }                    
            }

            EnableWrite();
            SPIWrite(1, 0, 1, new byte[] { 0x98 });

            while (BusySPI25())
            {
                UpdateLabel(label.GetCurrentParent(), label, "Chip unlocking in progress.");
            }

            DisableWrite();

            if (ConnectedProgrammer == 1)
            {
                StopSpiMode25();
                CH341DLL.CH341CloseDevice(0);
            }
            else if (ConnectedProgrammer == 7)
            {
                CH347DLL.CH347CloseDevice(0);
            }
            IsRunning = false;
            label.Text = "Chip is unlocked successfully.";
        }


        /// <summary>
        /// Signature used to re-enter UpdateProgress on the bar's thread.
        /// </summary>
        private delegate void SetProgressCallback(ProgressBar pb, int value);

        /// <summary>
        /// When called off the bar's UI thread, Invoke runs this same method on that thread and
        /// blocks until it finishes. On the bar's thread, it sets Value directly.
        /// </summary>
        private static void UpdateProgress(ProgressBar pb, int value)
        {
            if (pb.InvokeRequired)
            {
                SetProgressCallback d = new SetProgressCallback(UpdateProgress);
                pb.Invoke(d, new object[] { pb, value });
            }
            else
            {
                // Throws if value exceeds Maximum.
                pb.Value = value;
            }
        }


        private delegate void SetLabelCallback(ToolStrip ts, ToolStripLabel label, string text);

        /// <summary>
        /// Checks ts for the thread switch but invokes through label.GetCurrentParent(); every
        /// caller here passes that same strip as ts. ts.Update() then repaints invalidated areas at
        /// once, because the erase and lock wait loops do not pump messages.
        /// </summary>
        private static void UpdateLabel(ToolStrip ts, ToolStripLabel label, string text)
        {
            if (ts.InvokeRequired)
            {
                SetLabelCallback d = new SetLabelCallback(UpdateLabel);
                label.GetCurrentParent().Invoke(d, new object[] { ts, label, text });
            }
            else
            {
                label.Text = text;
                ts.Update();
            }
        }

    }
}
