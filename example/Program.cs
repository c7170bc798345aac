/*
 * Detects the adapter, prints the SPI chip IDs, writes the first argument's file to a 25-family
 * chip with 256-byte pages and reads the same number of bytes back into the second file. After
 * each transfer it prints the status label's text. It returns 2 on missing arguments, 1 when no
 * programmer is found and 0 otherwise.
 */
using System;
using System.IO;
using System.Windows.Forms;
using CH341A_Programmer;

namespace Example
{
    /// <summary>
    /// Writes a file into a 25-series SPI flash and reads as many bytes back, as a form of a larger
    /// program would call the library.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: Example.exe <file to write> <file to read into>");
                return 2;
            }

            // The library reports progress into the bar and status text into the label, which sits
            // on a laid-out strip the same way the tests set theirs up.
            ProgressBar bar = new ProgressBar();
            StatusStrip strip = new StatusStrip();
            ToolStripStatusLabel label = new ToolStripStatusLabel();
            strip.Items.Add(label);
            strip.PerformLayout();

            UsbManager.Start = DateTime.Now;
            int programmer = UsbManager.GetConnectedProgrammer();
            if (programmer == -1)
            {
                Console.WriteLine("No programmer found.");
                return 1;
            }
            // Detection gives 7 for a CH347, so any other code found is printed as CH341.
            Console.WriteLine(programmer == 7 ? "CH347" : "CH341");

            foreach (string id in UsbManager.ReadSPIChipID())
            {
                Console.WriteLine(id);
            }

            byte[] data = File.ReadAllBytes(args[0]);
            using (MemoryStream stream = new MemoryStream(data))
            {
                UsbManager.WriteSPIChip(stream, data.Length, "256", "25", 0, bar, label);
            }
            Console.WriteLine(label.Text);

            // Reads back exactly data.Length bytes, so the output file matches the input file's
            // size.
            File.WriteAllBytes(args[1], UsbManager.ReadSPIChip(data.Length, "256", "25", 0, bar, label));
            Console.WriteLine(label.Text);

            return 0;
        }
    }
}
