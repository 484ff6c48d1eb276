/*
 * Tests that start the built exe as a separate Mono process and read the log it leaves beside the
 * exe, plus one test that calls the private IsAlreadyRunning through reflection.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace VELLENO.WIN._002.Tests
{
    public class StartTests
    {
        private static readonly string ExeFolder = Path.GetDirectoryName(typeof(Program).Assembly.Location);

        /// <summary>
        /// Starts the exe under Mono, as a user does, from workingFolder, and returns its log.
        /// </summary>
        private static string Start(string workingFolder)
        {
            string log = Path.Combine(ExeFolder, "VELLENO.WIN.002.log");
            // The old log is deleted first so that output from an earlier start cannot satisfy the
            // asserts.
            File.Delete(log);
            var startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(ExeFolder, "VELLENO.WIN.002.exe") + "\"")
            {
                WorkingDirectory = workingFolder,
                UseShellExecute = false
            };
            using (Process process = Process.Start(startInfo))
            {
                // 60000 milliseconds, the same minute the other tests allow.
                Assert.True(process.WaitForExit(60000), "The program did not exit.");
            }
            // No log file yields an empty string, so Contains asserts fail and DoesNotContain
            // passes.
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        [Fact]
        public void StartPassesTheOSCheckAndStopsAtTheSignatureCheckOfAnUnsignedBuild()
        {
            // Started from its folder, the program reads the kernel32 stand-in's version there.
            string log = Start(ExeFolder);

            Assert.Contains("Inside OnStart method", log);
            Assert.EndsWith("Exe sign check failed." + System.Environment.NewLine, log);
        }

        [Fact]
        public void StartWithoutAReadableOSVersionStopsAtTheOSCheck()
        {
            string log = Start(Path.GetTempPath());

            Assert.DoesNotContain("Inside OnStart method", log);
        }

        [Fact]
        public void IsAlreadyRunningIsTrueOnceThisProcessHoldsTheMutex()
        {
            MethodInfo isAlreadyRunning = typeof(Program).GetMethod("IsAlreadyRunning", BindingFlags.NonPublic | BindingFlags.Static);

            // The order matters: the first call finds the mutex free and takes it, so the second
            // finds it held.
            Assert.False((bool)isAlreadyRunning.Invoke(null, null));
            Assert.True((bool)isAlreadyRunning.Invoke(null, null));
        }
    }
}
