/*
 * Writes and reads I2C chips through Bench for every address type, from 128 bytes up to 128 KiB.
 * Checks that paged reads give back the whole chip and step the bar once per page whatever the
 * page size. Also checks that elapsed-time text drops whole days.
 */
using System;
using System.IO;
using CH341A_Programmer;
using Xunit;
using static CH341A_Programmer.Tests.Bench;

namespace CH341A_Programmer.Tests
{
    public class I2CTests
    {
        [Theory]
        [InlineData("CH341", 0, 128)]
        [InlineData("CH341", 1, 256)]
        [InlineData("CH341", 2, 512)]
        [InlineData("CH341", 3, 1024)]
        [InlineData("CH341", 4, 2048)]
        [InlineData("CH341", 5, 8192)]
        [InlineData("CH341", 6, 131072)]
        [InlineData("CH347", 5, 8192)]
        public void WritesThenReadsEachAddressType(string adapter, int addressType, int chipSize)
        {
            Plug(adapter);
            // Plug clears CH34X_I2C_NOADDR, so the chip without a device address has to be
            // selected after it.
            if (addressType == 0) Environment.SetEnvironmentVariable("CH34X_I2C_NOADDR", "1");
            string chip = Chip("I2C", new byte[chipSize]);
            // The seed is the address type, so each case writes different data.
            byte[] data = Bytes(chipSize, addressType);

            using (MemoryStream stream = new MemoryStream(data))
            {
                UsbManager.WriteI2CChip(stream, chipSize, addressType, 16, Bar, Label);
            }
            Assert.Equal("Writing finished.", Label.Text);
            Assert.Equal(data, File.ReadAllBytes(chip));

            Assert.Equal(data, UsbManager.ReadI2CChip(chipSize, addressType, 16, Bar, Label));
        }

        /// <summary>
        /// 1000 bytes in 64-byte pages take 16 steps, 15 full pages and a 40-byte last one. Page
        /// size 0 reads one byte per step. 4096 is clamped to the 1000-byte chip and takes a single
        /// step.
        /// </summary>
        [Theory]
        [InlineData(64, 16)]
        [InlineData(0, 1000)]
        [InlineData(4096, 1)]
        public void ReadsInPagesClampedToTheChip(int pageSize, int steps)
        {
            Plug("CH341");
            byte[] memory = Bytes(1000, 12);
            Chip("I2C", memory);

            Assert.Equal(memory, UsbManager.ReadI2CChip(1000, 4, pageSize, Bar, Label));
            Assert.Equal("Reading finished.", Label.Text);
            Assert.Equal(steps, Bar.Maximum);
            Assert.Equal(steps, Bar.Value);
        }

        [Fact]
        public void ElapsedTimeDropsWholeDays()
        {
            DateTime from = new DateTime(2026, 1, 1);

            // One day, one hour and three minutes shows as 01:03:00.
            Assert.Equal("01:03:00", UsbManager.GetElapsedTime(from, from.AddDays(1).AddHours(1).AddMinutes(3)));
        }
    }
}
