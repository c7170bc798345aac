using System;
using System.IO;
using System.Windows.Forms;
using CH341A_Programmer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CH341A_Programmer.Tests
{
    /// <summary>
    /// What a caller's form hands the library, and the adapter and chips of the stand-in in stubs/,
    /// plugged in through its variables.
    /// </summary>
    static class Bench
    {
        public static readonly ProgressBar Bar = new ProgressBar();
        public static readonly ToolStripStatusLabel Label = NewLabel();
        static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ch34x-" + Guid.NewGuid())).FullName;

        static ToolStripStatusLabel NewLabel()
        {
            StatusStrip strip = new StatusStrip();
            ToolStripStatusLabel label = new ToolStripStatusLabel();
            strip.Items.Add(label);
            strip.PerformLayout();
            return label;
        }

        /// <summary>
        /// Plugs in the adapter, with an I2C chip that has a device address, and lets the library
        /// detect it.
        /// </summary>
        public static int Plug(string adapter)
        {
            Environment.SetEnvironmentVariable("CH34X_ADAPTER", adapter);
            Environment.SetEnvironmentVariable("CH34X_I2C_NOADDR", null);
            Label.Text = "";
            return UsbManager.GetConnectedProgrammer();
        }

        /// <summary>
        /// Puts a chip holding these bytes on the adapter ("SPI" or "I2C") and returns its file.
        /// </summary>
        public static string Chip(string bus, byte[] memory)
        {
            string path = Path.Combine(Folder, bus + ".bin");
            File.WriteAllBytes(path, memory);
            Environment.SetEnvironmentVariable("CH34X_" + bus + "_CHIP", path);
            return path;
        }

        public static byte[] Bytes(int count, int seed)
        {
            byte[] bytes = new byte[count];
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        public static byte[] Filled(int count, byte value)
        {
            byte[] bytes = new byte[count];
            UsbManager.memset(bytes, value, count);
            return bytes;
        }
    }
}
