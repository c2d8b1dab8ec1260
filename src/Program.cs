/*
 * Downloads an S-record or .mhx file to a device over a serial port by typing a short command,
 * then streaming the file line by line. The command line supplies the file and, optionally, the
 * port; without a port, the tool waits for a new port to appear. After opening the port at 115200
 * baud, it sends ESC until '>' comes back. A state machine then sends "HEXDWL" and CR one
 * character at a time, checking each echoed byte, and sends each file line expecting an ACK byte.
 * Only the last byte of each reply returned by WaitForData is examined. The run ends by sending
 * ESC then "BOOT\r", or ESC and closing the port on any error.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using Spansion.UsbLib.SerialPortAddon;
using System.IO.Ports;
using System.Threading;
using System.Timers;

namespace HexDwlTool
{
    class Program
    {
        private static void Main(string[] args)
        {
            string portname = null;
            string hexfilename = null;
            // Used only for the ESC detection loop below; the state machine passes its own waits
            // of 500, 1000 or 5000.
            int timeout = 100; // Max waiting time for reception of next character bytes

            Console.WriteLine("Welcome to HEXDWL Tool");

            // Arguments may come in any order; an existing file with a matching extension wins,
            // and a later one replaces an earlier one.
            for (int t = 0; t < args.Length; t++)
            {
                if (args[t].ToUpper().Equals("-COM"))
                {
                    // Consumes the next argument as the port name and skips it so it is not tested
                    // as a file name.
                    portname = args[t + 1];
                    t++;
                }

                if (args[t].ToUpper().EndsWith(".MHX") || args[t].ToUpper().EndsWith(".SREC"))
                {
                    // A named file that does not exist is ignored silently, so the run ends with
                    // the usage text instead of a file error.
                    if (System.IO.File.Exists(args[t]))
                    {
                        hexfilename = args[t];
                    }
                }
            }

            // Only the file is mandatory; a missing port is handled by autodetection.
            if (hexfilename == null)
            {
                Console.WriteLine("Wrong Parameter");
                Console.WriteLine("");
                Console.WriteLine("Example usage:");
                Console.WriteLine("HexDwlTool [-COM COMn] filename.srec");
                return;
            }

            // Give all comports available at the moment as baseline...
            string[] portnames = SerialPort.GetPortNames();

            // Try to detect USB virtual comport by waiting until new port appears.
            if (portname == null)
            {
                Console.WriteLine("Waiting for autodetection of USB virtual com port...");
                // Polls the port list with no delay until a name not in the baseline appears;
                // exceptions from enumeration are swallowed and polling continues.
                while (portname == null)
                {
                    try
                    {
                        string[] newPortnames = SerialPort.GetPortNames();

                        // When a port disappears the baseline shrinks, so the same port
                        // reappearing later is detected as new.
                        if (newPortnames.Length < portnames.Length)
                        {
                            portnames = newPortnames;
                        }
                        else
                        {
                            foreach (string newPortname in newPortnames)
                            {
                                bool known = false;

                                foreach (string oldPortname in portnames)
                                {
                                    if ((newPortname != null) && (newPortname.Equals(oldPortname)))
                                    {
                                        known = true;
                                        break;
                                    }
                                }
                                if (!known)
                                {
                                    portname = newPortname;
                                    break;
                                }
                            }
                        }
                    }
                    catch
                    {

                    }
                }
            }

            Console.WriteLine("Com Port: " + portname);
            Console.WriteLine("HEXDWL [" + new FileInfo(hexfilename).Name + "]");

            // Try to setup serial port..
            Thread.Sleep(500); // give some time for connection to settle
            // Baud rate and handshake are set before Open so the port opens with them; they must
            // match the device side.
            SerialPortThread PCUSBObject = new SerialPortThread(portname);
            PCUSBObject.serialPortObject.BaudRate = 115200;
            PCUSBObject.serialPortObject.Handshake = Handshake.None;
            PCUSBObject.serialPortObject.Open();
            Thread.Sleep(500); // give some time for connection to settle

            // Wait until device is connected..
            int statemachine = 0;

            StreamReader srecfile = new StreamReader(hexfilename);

            // Send ESC and wait until '>' is returned until device is detected.
            byte c = 0;
            // Kept outside the loop because the state machine reads the last reply it holds.
            byte[] datain = new byte[0];
            int n = 0;
            // Sends ESC with a 100 ms wait until a reply ends with '>' (0x3E). The attempt counter
            // is checked after every send, including one that got '>', so only the first 20
            // attempts can succeed. The 21st attempt prints a failure, sends ESC, closes the port
            // and returns.
            while (c != 0x3E)
            {
               
                datain= PCUSBObject.WaitForData(new byte[] {0x1b}, timeout);
                if (datain.Length > 0)
                {
                    // Replies can hold several bytes; only the final one decides the state.
                    c = datain[datain.Length - 1];
                }
                n++;
                if (n > 20)
                {
                    Console.WriteLine("\r\nDetection failed\r\n");
                    PCUSBObject.serialPortObject.Write(new byte[] { 0x1b }, 0, 1);
                    PCUSBObject.serialPortObject.Close();
                    Thread.Sleep(1000); // Wait a bit until port in windows is released
                    return;
                }
            }

            try
            {
                while (statemachine < 10)
                {
                    // Reset so that an empty reply never matches any expected byte and the state
                    // check throws.
                    c = 0;
                    if (datain.Length > 0)
                    {
                        c = datain[datain.Length - 1];
                    }

                    // From state 8 on, a reply ending in 'E' is taken as erase progress: nothing
                    // is sent, the loop waits up to 5000 ms again and stays in the same state
                    // until a reply ends in something else.
                    if ((c == 0x45) && (statemachine >= 8))
                    {
                        Console.Write("[erase]");

                        datain = PCUSBObject.WaitForData(null, 5000);
                        continue;
                    }

                    // States 1 to 7 each require the echo of the character sent in the previous
                    // state and then send the next. Together they type "HEXDWL" followed by CR
                    // after ESC has produced '>'.
                    switch (statemachine)
                    {
                        case 0:
                            // ESC is sent again even though detection already saw '>', so state 1
                            // checks a fresh prompt.
                            datain = PCUSBObject.WaitForData(new byte[] { 0x1b }, 1000);
                            statemachine++;
                            break;

                        case 1:
                            if (c != 0x3E)
                            {
                                throw new Exception("Error in statemachine "+statemachine.ToString());
                            }
                            datain = PCUSBObject.WaitForData(new byte[] { 0x48 }, 500); // H
                            statemachine++;
                            break;

                        case 2:
                            if (c != 0x48)
                            {
                                throw new Exception("Error in statemachine" + statemachine.ToString());
                            }
                            datain = PCUSBObject.WaitForData(new byte[] { 0x45 }, 500); // E
                            statemachine++;
                            break;

                        case 3:
                            if (c != 0x45)
                            {
                                throw new Exception("Error in statemachine" + statemachine.ToString());
                            }
                            datain = PCUSBObject.WaitForData(new byte[] { 0x58 }, 500); // X
                            statemachine++;
                            break;

                        case 4:
                            if (c != 0x58)
                            {
                                throw new Exception("Error in statemachine" + statemachine.ToString());
                            }
                            datain = PCUSBObject.WaitForData(new byte[] { 0x44 }, 500); // D
                            statemachine++;
                            break;

                        case 5:
                            if (c != 0x44)
                            {
                                throw new Exception("Error in statemachine" + statemachine.ToString());
                            }
                            datain = PCUSBObject.WaitForData(new byte[] { 0x57 }, 500); // W
                            statemachine++;
                            break;

                        case 6:
                            if (c != 0x57)
                            {
                                throw new Exception("Error in statemachine" + statemachine.ToString());
                            }
                            datain = PCUSBObject.WaitForData(new byte[] { 0x4C }, 500); // L
                            statemachine++;
                            break;

                        case 7:
                            if (c != 0x4C)
                            {
                                throw new Exception("Error in statemachine" + statemachine.ToString());
                            }
                            datain = PCUSBObject.WaitForData(new byte[] { 0x0D }, 500); // CR
                            statemachine++;
                            break;

                        case 8:
                            // For an empty file this increment and the one after the if both run,
                            // so the state goes from 8 straight to 10 and the loop ends with
                            // nothing sent.
                            if (srecfile.EndOfStream)
                            {
                                statemachine++;
                            }
                            else
                            {
                                Console.Write("f");
                                // ReadLine drops the line terminator, so a CR is appended to end
                                // the line for the device.
                                string strSend = srecfile.ReadLine() + '\r';
                                datain = PCUSBObject.WaitForData(Encoding.ASCII.GetBytes(strSend), 5000);
                                
                            }
                            statemachine++;
                            break;

                        case 9:
                            // After each line the device must answer with ACK (0x06); each ACK
                            // sends the next line, with up to 5000 ms for the answer.
                            if (c == 0x6) // Ack
                            {
                                if (srecfile.EndOfStream)
                                {
                                    statemachine++;
                                    break;
                                }
                                else
                                {
                                    Console.Write("f");
                                    string strSend = srecfile.ReadLine() + '\r';
                                    datain = PCUSBObject.WaitForData(Encoding.ASCII.GetBytes(strSend), 5000);
                                }
                                
                            }
                            else
                            {
                                // After the last line has been sent, the loop finishes even
                                // without an ACK; a missing ACK before the end aborts the
                                // download.
                                if (srecfile.EndOfStream)
                                {
                                    statemachine++;
                                    break;
                                }
                                else
                                {
                                    throw new Exception("Error while flashing");
                                }
                            }
                            break;
                    }
                }

                // Reached only when the state machine reaches 10: the whole file was sent, or it
                // was empty.
                Console.WriteLine(" done\r\n\r\nOK");

                // Send ESC to return to menu..
                PCUSBObject.serialPortObject.Write(new byte[] { 0x1b }, 0, 1);
                // Gives the device time to act on ESC before the next command arrives.
                Thread.Sleep(500);

                // Send BOOT to reset the flash from with the MCU.
                try
                {
                    // Errors while sending BOOT or closing are ignored, so a port that is gone at
                    // this point does not turn a finished download into a failure.
                    PCUSBObject.serialPortObject.Write(new byte[] { 0x42, 0x4F, 0x4F, 0x54, 0x0D }, 0, 5);
                    PCUSBObject.serialPortObject.Close();
                }
                catch { }
            }
            catch (Exception ex)
            {
                // Any state-check or flashing error ends up here; ESC is sent before closing, as
                // at the end of a successful run.
                Console.WriteLine("\r\n error: " + ex.Message + "\r\nFAILED");
                PCUSBObject.serialPortObject.Write(new byte[] { 0x1b }, 0, 1);
                PCUSBObject.serialPortObject.Close();
            }
        }
    }
}
