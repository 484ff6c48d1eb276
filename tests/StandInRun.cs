using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The runs share the process's environment and working folder, so they take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VELLENO.WIN._002.Tests
{
    /// <summary>
    /// One run of the program's code against the stand-ins in stubs/: a new working folder that
    /// holds the native stand-in's script and trace, the plugged-in devices and the running services.
    /// </summary>
    internal sealed class StandInRun
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "velleno-tests", Guid.NewGuid().ToString("N"));

        public StandInRun(params string[] script)
        {
            Directory.CreateDirectory(Devices);
            Directory.CreateDirectory(Services);
            File.WriteAllLines(Path.Combine(Folder, "script"), script);
            Environment.SetEnvironmentVariable("RDMC_SCRIPT", Path.Combine(Folder, "script"));
            Environment.SetEnvironmentVariable("RDMC_TRACE", Path.Combine(Folder, "trace"));
            Environment.SetEnvironmentVariable("WMI_PNP_DEVICES", Devices);
            Environment.SetEnvironmentVariable("SCM_SERVICES", Services);
            Environment.CurrentDirectory = Folder;
        }

        public string Devices => Path.Combine(Folder, "devices");

        public string Services => Path.Combine(Folder, "services");

        /// <summary>
        /// The native calls made so far, once there are count of them or waitSeconds have passed.
        /// </summary>
        public string[] Calls(int count = 0, int waitSeconds = 0)
        {
            string trace = Path.Combine(Folder, "trace");
            DateTime end = DateTime.UtcNow.AddSeconds(waitSeconds);
            string[] calls;
            while ((calls = File.Exists(trace) ? File.ReadAllLines(trace) : new string[0]).Length < count && DateTime.UtcNow < end)
            {
                Thread.Sleep(200);
            }
            return calls;
        }

        /// <summary>
        /// Plugs in a device: its file is written beside the device folder and moved in whole.
        /// </summary>
        public void PlugIn(string lines)
        {
            string file = Path.Combine(Folder, "device");
            File.WriteAllText(file, lines);
            File.Move(file, Path.Combine(Devices, "device"));
        }

        /// <summary>
        /// Runs the job with script as the native stand-in's answers; the calls it makes are
        /// then the script itself.
        /// </summary>
        public static void AssertCallsFollowScript(Action job, string script)
        {
            StandInRun run = new StandInRun(script.Split(';'));
            Assert.True(Task.Run(job).Wait(TimeSpan.FromSeconds(60)), "The job did not return.");
            Assert.Equal(script.Split(';'), run.Calls());
        }
    }
}
