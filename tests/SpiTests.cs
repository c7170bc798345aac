/*
 * Drives the SPI paths through Bench's adapter and chip files: detection, ID reads, 25, 45 and 95
 * family reads and writes, SST byte and word modes, 4-byte addressing, erase and lock. It also
 * checks low-level register and erase calls, null results without an adapter or family, the CH347
 * clock limit and the DEV_INFOR layout. Bench and the UsbManager statics are shared by every test,
 * so the assembly runs tests one at a time. Tests that change UpdateStatus or SPI_Speed put them
 * back in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CH341A_Programmer;
using Xunit;
using static CH341A_Programmer.Tests.Bench;

namespace CH341A_Programmer.Tests
{
    public class SpiTests
    {
        const int MiB = 1048576;

        /// <summary>
        /// Chip size is passed apart from the data, so a write can cover only the start of a larger
        /// chip.
        /// </summary>
        static void Write(byte[] data, int chipSize, string pageSize, string family)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                UsbManager.WriteSPIChip(stream, chipSize, pageSize, family, 0, Bar, Label);
            }
        }

        static byte[] Read(int chipSize, string pageSize, string family)
        {
            return UsbManager.ReadSPIChip(chipSize, pageSize, family, 0, Bar, Label);
        }

        [Theory]
        [InlineData("CH347", 7)]
        [InlineData("CH341", 1)]
        [InlineData("none", -1)]
        public void DetectsTheAdapterCH347First(string adapter, int code)
        {
            Assert.Equal(code, Plug(adapter));
            // The detected code is also kept in ConnectedProgrammer.
            Assert.Equal(code, UsbManager.ConnectedProgrammer);
        }

        [Theory]
        [InlineData("CH341")]
        [InlineData("CH347")]
        public void ReadsTheChipIds(string adapter)
        {
            Plug(adapter);
            Chip("SPI", new byte[MiB]);

            // Entries follow ChipId's order, 9F, 90, AB and 15, each as upper-case hex of the
            // reply bytes.
            Assert.Equal(new[] { "EF4014", "EF13", "13", "0000" }, UsbManager.ReadSPIChipID());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Reads25SeriesInPagesWithEitherProgressPath(bool direct)
        {
            Plug("CH341");
            byte[] memory = Bytes(65536, 1);
            Chip("SPI", memory);
            // The static progress switch is restored in finally so later tests see the default
            // path.
            UsbManager.UpdateStatus = direct;
            try
            {
                Assert.Equal(memory, Read(memory.Length, "256", "25"));
            }
            finally
            {
                UsbManager.UpdateStatus = false;
            }
            // 65536 bytes in 256-byte pages make 256 steps.
            Assert.Equal(256, Bar.Maximum);
            Assert.Equal(Bar.Maximum, Bar.Value);
            Assert.Equal("Reading finished.", Label.Text);
        }

        [Theory]
        [InlineData("CH341")]
        [InlineData("CH347")]
        public void Writes25SeriesWithAShortLastPage(string adapter)
        {
            Plug(adapter);
            // The chip starts erased at 0xFF, as page programming expects.
            string chip = Chip("SPI", Filled(65536, 0xFF));
            // 3000 bytes are 11 full 256-byte pages (2816 bytes) and a 184-byte last page.
            byte[] data = Bytes(3000, 2);

            Write(data, data.Length, "256", "25");

            Assert.Equal("Writing finished.", Label.Text);
            Assert.Equal(Bar.Maximum, Bar.Value);
            Assert.Equal(data, File.ReadAllBytes(chip).Take(3000));
            Assert.Equal(data, Read(data.Length, "256", "25"));
            Assert.Equal(Bar.Maximum, Bar.Value);
        }

        [Fact]
        public void Uses4ByteAddressesAbove16MiB()
        {
            // 32 MiB needs more than the 0xFFFFFF reach of 3-byte addresses.
            Plug("CH347");
            string chip = Chip("SPI", Filled(32 * MiB, 0xFF));
            byte[] data = Bytes(16 * MiB + 8192, 3);

            Write(data, 32 * MiB, "1048576", "25");

            byte[] memory = File.ReadAllBytes(chip);
            Assert.Equal(data.Skip(16 * MiB), memory.Skip(16 * MiB).Take(8192));
            // The start still holding the first 8192 bytes shows that data past 16 MiB went to its
            // own offset and did not wrap onto address 0.
            Assert.Equal(data.Take(8192), memory.Take(8192));
            // The read uses 4 MiB pages, unlike the write's 1 MiB, so both page sizes cover the
            // chip.
            Assert.Equal(memory, Read(32 * MiB, "4194304", "25"));
        }

        [Theory]
        [InlineData("SSTB")]
        [InlineData("SSTW")]
        public void WritesSstByteAndWordModes(string mode)
        {
            Plug("CH341");
            string chip = Chip("SPI", Filled(65536, 0xFF));
            byte[] data = Bytes(5000, 4);

            // SSTB and SSTW are passed as the page size string to pick the SST write mode.
            Write(data, 65536, mode, "25");

            Assert.Equal(data, File.ReadAllBytes(chip).Take(5000));
        }

        [Fact]
        public void Erases25SeriesChip()
        {
            Plug("CH341");
            string chip = Chip("SPI", Bytes(65536, 5));

            // This call opens and closes the device itself, unlike the low-level calls further on.
            UsbManager.EraseSPIChip25(Label);

            Assert.All(File.ReadAllBytes(chip), b => Assert.Equal(0xFF, b));
            Assert.Equal("Chip is earsed successfully.", Label.Text);
        }

        [Fact]
        public void LockedChipTakesNoWriteUntilUnlocked()
        {
            Plug("CH341");
            byte[] memory = Bytes(65536, 6);
            string chip = Chip("SPI", memory);
            byte[] data = Bytes(1024, 7);

            UsbManager.LockSPIChip25(Label);
            try
            {
                Assert.Equal("Chip is locked successfully.", Label.Text);
                // A write to the locked chip must leave the file unchanged.
                Write(data, 65536, "256", "25");
                Assert.Equal(memory, File.ReadAllBytes(chip));
                // The fourth ID entry is the 15h reply, which reads 0404 while locked.
                Assert.Equal("0404", UsbManager.ReadSPIChipID()[3]);
            }
            finally
            {
                // Unlock runs even if an assertion above fails.
                UsbManager.UnlockSPIChip25(Label);
            }
            Assert.Equal("Chip is unlocked successfully.", Label.Text);
            Write(data, 65536, "256", "25");
            Assert.Equal(data, File.ReadAllBytes(chip).Take(1024));

            // Register 3 goes back through the status register calls, and reads back clear.
            byte[] register = new byte[1] { 0xFF };
            // Low-level calls need the device opened and SPI mode started first, then stopped and
            // closed in reverse order.
            CH341DLL.CH341OpenDevice(0);
            UsbManager.StartSpiMode25();
            UsbManager.WriteRegisterSPI25(0x00, 0x11);
            UsbManager.ReadRegisterSPI25(ref register, 0x15);
            // Busy must be clear once the register write has completed.
            bool busy = UsbManager.BusySPI25();
            UsbManager.StopSpiMode25();
            CH341DLL.CH341CloseDevice(0);
            Assert.Equal(0, register[0]);
            Assert.False(busy);
        }

        /// <summary>
        /// A busy wait that never ends fails here instead of holding the run.
        /// </summary>
        static void Finishes(Action operation)
        {
            // Wait returns false after 30 seconds, failing the test, though the task itself keeps
            // running.
            Assert.True(Task.Run(operation).Wait(30000));
        }

        [Fact]
        public void Writes45SeriesPageByPageThenReadsAndErases()
        {
            Plug("CH341");
            // 1024 bytes make four 256-byte pages in the 45 family.
            string chip = Chip("SPI", Filled(1024, 0xFF));
            byte[] data = Bytes(1024, 8);

            Finishes(() => Write(data, 1024, "256", "45"));
            Assert.Equal(data, File.ReadAllBytes(chip));
            Assert.Equal(data, Read(1024, "256", "45"));

            Finishes(() => UsbManager.EraseSPIChip45(Label));
            Assert.All(File.ReadAllBytes(chip), b => Assert.Equal(0xFF, b));
        }

        [Theory]
        [InlineData(512, "1")]
        [InlineData(32768, "64")]
        public void Reads95SeriesThenWritesIt(int chipSize, string pageSize)
        {
            Plug("CH341");
            byte[] memory = Bytes(chipSize, 9);
            string chip = Chip("SPI", memory);
            byte[] data = Bytes(chipSize, 10);

            // The chip is read before the write, so the read checks the original bytes.
            Assert.Equal(memory, Read(chipSize, pageSize, "95"));

            Write(data, chipSize, pageSize, "95");
            Assert.Equal(data, File.ReadAllBytes(chip));
        }

        [Fact]
        public void ErasesSectorAndBlockBetweenOpenAndClose()
        {
            Plug("CH341");
            byte[] memory = Bytes(65536, 11);
            string chip = Chip("SPI", memory);

            CH341DLL.CH341OpenDevice(0);
            UsbManager.StartSpiMode25();
            // A 4 KiB sector erase at 0x3456 clears the aligned sector from 0x3000 to 0x3FFF.
            UsbManager.Erase4KSPI25(UsbManager.SECTOR_ERASE_4K, 0x3456);
            UsbManager.EnableWrite();
            // The 32 KiB block erase at 0x8000 clears 0x8000 up to 0xFFFF. Write enable is set
            // explicitly before it here.
            UsbManager.Erase4K32BitAddressSPI25(UsbManager.BLOCK_ERASE_32K, 0x8000);
            UsbManager.StopSpiMode25();
            CH341DLL.CH341CloseDevice(0);

            for (int i = 0x3000; i < 0x4000; i++) memory[i] = 0xFF;
            for (int i = 0x8000; i < 0x10000; i++) memory[i] = 0xFF;
            Assert.Equal(memory, File.ReadAllBytes(chip));
        }

        [Fact]
        public void ReturnsNullWithoutAdapterOrFamily()
        {
            Plug("none");
            Assert.Null(UsbManager.ReadSPIChipID());
            Assert.Null(Read(65536, "256", "25"));
            // Without an adapter, SPIWrite returns -1 instead of a count.
            Assert.Equal(-1, UsbManager.SPIWrite(1, new byte[1]));

            Plug("CH341");
            Chip("SPI", new byte[65536]);
            // An unknown family gives null, yet the label still reports reading as finished.
            Assert.Null(Read(65536, "256", "24"));
            Assert.Equal("Reading finished.", Label.Text);
        }

        [Fact]
        public void CH347RefusesAClockAbove7()
        {
            Plug("CH347");
            Chip("SPI", new byte[MiB]);
            // Speed is restored in finally, because a CH347 clock above 7 makes every later ID
            // read return null.
            UsbManager.SPI_Speed = 8;
            try
            {
                Assert.Null(UsbManager.ReadSPIChipID());
            }
            finally
            {
                UsbManager.SPI_Speed = 0;
            }
        }

        [Fact]
        public void CH347DeviceInfoKeepsEachFieldApart()
        {
            // Each field holds a distinct value, so a wrong offset or size in the native layout
            // shows up after the round trip.
            DEV_INFOR info = new DEV_INFOR
            {
                iIndex = 1,
                DevHandle = new IntPtr(2),
                BulkOutEndpMaxSize = 512,
                DevicePath = Bytes(64, 3),
                DeviceID = Bytes(64, 4),
                ProductString = Bytes(64, 5),
                ManufacturerString = Bytes(64, 6),
                WriteTimeout = 5000,
                ReadTimeout = 3000,
                FuncDescStr = Bytes(64, 7),
                FirewareVer = 8
            };
            IntPtr native = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(DEV_INFOR)));
            try
            {
                // False is passed because the freshly allocated block holds no old structure to
                // free.
                Marshal.StructureToPtr(info, native, false);
                DEV_INFOR back = (DEV_INFOR)Marshal.PtrToStructure(native, typeof(DEV_INFOR));

                // The expected values are boxed as byte, ushort and uint, so Equal checks each
                // field's type as well as its value.
                Assert.Equal(new object[] { (byte)1, new IntPtr(2), (ushort)512, 5000u, 3000u, (byte)8 },
                    new object[] { back.iIndex, back.DevHandle, back.BulkOutEndpMaxSize, back.WriteTimeout, back.ReadTimeout, back.FirewareVer });
                Assert.Equal(info.DeviceID, back.DeviceID);
                Assert.Equal(info.FuncDescStr, back.FuncDescStr);
            }
            finally
            {
                // The unmanaged block is freed even when an assertion fails.
                Marshal.FreeHGlobal(native);
            }
        }
    }
}
