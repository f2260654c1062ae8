/*
 * Runs the built console program end to end: each test starts ConsoleApplication1.dll under dotnet
 * as a child process and checks the text it writes to standard output. Run launches the process
 * and collects its output, and Flash wraps Run by writing the image bytes to a temp file, passing
 * its path as the only argument and deleting it afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ConsoleApplication1.Tests
{
    public class ProgramTests
    {
        private static string Run(bool noProbe, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet");
            // The dll is named by a relative path, so it must sit in the test output folder.
            start.WorkingDirectory = AppContext.BaseDirectory;
            start.ArgumentList.Add("ConsoleApplication1.dll");
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            if (noProbe)
            {
                // The variable is set only when noProbe is true, and NoProbeFailsTheFlash expects
                // "Unable to open Jlink" in that case.
                start.Environment["JLINK_NO_PROBE"] = "1";
            }
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps a full pipe from blocking the child;
                // standard error is not captured.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private static string Flash(byte[] image, bool noProbe)
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, image);
                return Run(noProbe, path);
            }
            finally
            {
                // The finally block removes the temp file even when Run throws.
                File.Delete(path);
            }
        }

        [Fact]
        public void NoArgumentAsksForFilePath()
        {
            Assert.Contains("Please Input File Path!", Run(false));
        }

        [Fact]
        public void ImageIsErasedProgrammedAndVerified()
        {
            byte[] image = new byte[1001];
            // Seed 1 gives the same bytes on every run.
            new Random(1).NextBytes(image);

            string output = Flash(image, false);

            Assert.Contains("plan: Erase", output);
            Assert.Contains("plan: Program", output);
            Assert.Contains("plan: Verify", output);
            Assert.Contains("plan: Completed", output);
            Assert.DoesNotContain("Fail", output);
        }

        [Fact]
        public void NoProbeFailsTheFlash()
        {
            string output = Flash(new byte[400], true);

            Assert.Contains("Unable to open Jlink", output);
            Assert.Contains("plan:Fail !", output);
            Assert.DoesNotContain("plan: Completed", output);
        }

        [Fact]
        public void ImageLargerThanTargetFailsVerify()
        {
            // 128 * 1024 + 8 = 131080 bytes, eight past 128 KiB.
            byte[] image = new byte[128 * 1024 + 8];
            Array.Fill(image, (byte)0xA5);

            string output = Flash(image, false);

            Assert.Contains("Verify ：:a5a5a5a5 :032768 !", output);
            Assert.Contains("plan:Fail !", output);
            Assert.DoesNotContain("plan: Completed", output);
        }
    }
}
