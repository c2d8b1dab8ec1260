// Stands in for the microcontroller board: its HEXDWL monitor, served on a pseudo-terminal
// instead of the board's USB virtual COM port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Mcu
{
    class Program
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int openpty(out int master, out int slave, byte[] name, IntPtr termp, IntPtr winp);

        private static Dictionary<long, byte> flash = new Dictionary<long, byte>();
        private static int records = 0;

        private static void Main(string[] args)
        {
            byte[] name = new byte[128];
            if (openpty(out int master, out int slave, name, IntPtr.Zero, IntPtr.Zero) != 0)
            {
                Console.WriteLine("openpty failed: " + Marshal.GetLastWin32Error());
                return;
            }
            // The slave end stays open too, so that the port can be opened again and again.
            Console.WriteLine(Encoding.ASCII.GetString(name).TrimEnd('\0'));

            FileStream port = new FileStream(new SafeFileHandle((IntPtr)master, true), FileAccess.ReadWrite, 0);
            bool download = false;
            StringBuilder line = new StringBuilder();

            while (true)
            {
                int c = port.ReadByte();
                if (c == 0x1B)
                {
                    download = false;
                    line.Clear();
                    port.Write(Encoding.ASCII.GetBytes("\r\n>"));
                }
                else if (c != '\r')
                {
                    line.Append((char)c);
                    if (!download)
                    {
                        port.WriteByte((byte)c);
                    }
                }
                else if (download)
                {
                    port.WriteByte(Flash(line.ToString().Trim()) ? (byte)0x06 : (byte)0x15);
                    line.Clear();
                }
                else
                {
                    port.WriteByte((byte)c);
                    string command = line.ToString().Trim();
                    line.Clear();
                    if (command == "HEXDWL")
                    {
                        port.WriteByte((byte)'E');
                        flash.Clear();
                        records = 0;
                        Thread.Sleep(300); // erasing
                        port.WriteByte(0x06);
                        download = true;
                    }
                    else if (command == "BOOT")
                    {
                        Console.WriteLine("BOOT: " + records + " records, " + flash.Count + " bytes flashed");
                    }
                }
            }
        }

        // Checks one S-record and writes the data of S1, S2 and S3 into the flash image.
        private static bool Flash(string record)
        {
            byte[] bytes;
            try
            {
                if ((record.Length < 4) || (record[0] != 'S') || !char.IsDigit(record[1]))
                {
                    return false;
                }
                bytes = Convert.FromHexString(record.Substring(2));
            }
            catch (FormatException)
            {
                return false;
            }

            int sum = 0;
            foreach (byte b in bytes)
            {
                sum += b;
            }
            int addressLength = record[1] - '0' + 1;
            if ((bytes[0] != bytes.Length - 1) || ((sum & 0xFF) != 0xFF))
            {
                return false;
            }

            if ((addressLength >= 2) && (addressLength <= 4))
            {
                if (bytes.Length < addressLength + 2)
                {
                    return false;
                }
                long address = 0;
                for (int i = 1; i <= addressLength; i++)
                {
                    address = (address << 8) | bytes[i];
                }
                for (int i = addressLength + 1; i < bytes.Length - 1; i++)
                {
                    flash[address + i - addressLength - 1] = bytes[i];
                }
            }
            records++;
            return true;
        }
    }
}
