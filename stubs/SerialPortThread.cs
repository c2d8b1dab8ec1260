// Replaces the maker's serial library (Spansion.UsbLib), which this project doesn't hold:
// only the members that Program.cs calls, doing real serial I/O through System.IO.Ports.
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace Spansion.UsbLib.SerialPortAddon
{
    class SerialPortThread
    {
        private const int AnswerPause = 50; // An answer is complete when no byte comes for this many ms

        public SerialPort serialPortObject;

        public SerialPortThread(string portname)
        {
            serialPortObject = new SerialPort(portname);
        }

        // Drops what came in before, sends data (if any) and returns the answer, empty when none came within timeout ms.
        public byte[] WaitForData(byte[] data, int timeout)
        {
            List<byte> answer = new List<byte>();
            byte[] buffer = new byte[256];

            serialPortObject.DiscardInBuffer();
            if (data != null)
            {
                serialPortObject.Write(data, 0, data.Length);
            }

            serialPortObject.ReadTimeout = timeout;
            try
            {
                while (true)
                {
                    int count = serialPortObject.Read(buffer, 0, buffer.Length);
                    for (int i = 0; i < count; i++)
                    {
                        answer.Add(buffer[i]);
                    }
                    serialPortObject.ReadTimeout = AnswerPause;
                }
            }
            catch (TimeoutException)
            {
            }
            return answer.ToArray();
        }
    }
}
