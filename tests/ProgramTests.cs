using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace HexDwlTool.Tests
{
    // Runs the built HexDwlTool as a user does, against nothing or against the board's stand-in (stubs/Mcu).
    public class ProgramTests
    {
        private const string Records = "S00600004844521B\nS1131000000102030405060708090A0B0C0D0E0F64\n"
            + "S1131010101112131415161718191A1B1C1D1E1F54\nS9031000EC\n";

        private static string Executable(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, name);
        }

        private static string SrecFile(string text)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".srec");
            File.WriteAllText(path, text);
            return path;
        }

        private static Process Start(string fileName, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName, args);
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            return Process.Start(info);
        }

        // Runs a process to its end within 15 s and gives its output, standard error last.
        private static string Run(string fileName, params string[] args)
        {
            using (Process process = Start(fileName, args))
            {
                // Both pipes are read while the process runs, so that neither fills up and blocks
                // it before WaitForExit returns.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(15000))
                {
                    process.Kill(true);
                    Assert.Fail("timed out: " + output.Result);
                }
                Assert.Equal(0, process.ExitCode);
                return output.Result + error.Result;
            }
        }

        // Starts the board's stand-in, hands its port to the test and ends it afterwards; gives what the stand-in printed.
        private static string WithBoard(Action<string> test)
        {
            using (Process board = Start(Executable("Mcu")))
            {
                try
                {
                    test(board.StandardOutput.ReadLine());
                }
                finally
                {
                    Task.Delay(500).Wait(); // the BOOT line comes after the tool has closed the port
                    board.Kill(true);
                }
                return board.StandardOutput.ReadToEnd();
            }
        }

        [Fact]
        public void WrongParameterPrintsUsage()
        {
            // The argument is a path ending in .txt instead of .srec.
            string output = Run(Executable("HexDwlTool"), SrecFile("") + ".txt");

            Assert.Contains("Wrong Parameter", output);
            Assert.Contains("HexDwlTool [-COM COMn] filename.srec", output);
        }

        [Fact]
        public void NothingAnsweringFailsDetection()
        {
            // Opening /dev/ptmx makes a fresh pseudo-terminal master with nothing on the other
            // side, so every query goes unanswered.
            string output = Run(Executable("HexDwlTool"), "-COM", "/dev/ptmx", SrecFile(Records));

            Assert.Contains("Detection failed", output);
            Assert.DoesNotContain("Unhandled", output);
        }

        [Fact]
        public void DownloadFlashesEveryRecord()
        {
            string output = null;
            string board = WithBoard(port => output = Run(Executable("HexDwlTool"), "-COM", port, SrecFile(Records)));

            Assert.Contains("[erase]ffff done", output);
            Assert.Contains("OK", output);
            Assert.Contains("BOOT: 4 records, 32 bytes flashed", board);
        }

        [Fact]
        public void RefusedRecordFailsDownload()
        {
            string output = null;
            WithBoard(port => output = Run(Executable("HexDwlTool"), "-COM", port, SrecFile(Records.Replace("0F64", "0F00"))));

            Assert.Contains("Error while flashing", output);
            Assert.Contains("FAILED", output);
        }

        // The tool starts with no serial port in its mount namespace; the board's port appears there as /dev/ttyACM9.
        [Fact]
        public void AutodetectionUsesNewPort()
        {
            string output = null;
            WithBoard(port =>
            {
                string script = "mount -t tmpfs none /sys/class/tty || exit 1; "
                    + "(sleep 3; mkdir -p /sys/class/tty/ttyACM9/device/tty; ln -s " + port + " /dev/ttyACM9) & "
                    + Executable("HexDwlTool") + " " + SrecFile(Records);
                try
                {
                    output = Run("unshare", "-m", "sh", "-c", script);
                }
                finally
                {
                    // /dev is not remounted in the namespace, so the link lands in the shared /dev
                    // and must be removed here.
                    File.Delete("/dev/ttyACM9");
                }
            });

            Assert.Contains("Com Port: /dev/ttyACM9", output);
            Assert.Contains("OK", output);
        }
    }
}
