using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VELLENO.WIN._002.Tests
{
    public class DeviceTests
    {
        [Theory]
        [InlineData("HardwareID=USB\\VID_28ED&PID_1024&REV_0100\nDescription=Reader", "attach_device 0", "attach_device 0")]
        [InlineData("HardwareID=USB\\VID_28ED&PID_1024", "attach_device -1;attach_device 0", "attach_device -1;attach_device 0")]
        [InlineData("HardwareID=USB\\VID_28ED&PID_1024", "attach_device -10", "attach_device -10;Key_Rotation NO_ACTION_NECESSARY")]
        [InlineData("HardwareID=USB\\VID_1234&PID_1024", "", "")]
        [InlineData("Description=No hardware id", "", "")]
        public void PluggedInDeviceIsAttachedWhenItsVidAndPidMatch(string device, string script, string calls)
        {
            StandInRun run = new StandInRun(script.Split(';'));
            // An empty calls string means no native call at all, which Split would instead turn
            // into one empty entry.
            string[] expected = calls == "" ? new string[0] : calls.Split(';');
            using (new Program.HardwareWatcher())
            {
                run.PlugIn(device);

                // With nothing expected it waits for one call for up to 5 seconds, so a stray call
                // still shows up; otherwise it waits up to 15 seconds for the expected count, e.g.
                // 2 for "attach_device -1;attach_device 0".
                Assert.Equal(expected, run.Calls(expected.Length == 0 ? 1 : expected.Length, expected.Length == 0 ? 5 : 15));
            }
        }

        [Fact]
        public void RemovedDeviceIsDetached()
        {
            StandInRun run = new StandInRun();
            run.PlugIn("HardwareID=USB\\VID_28ED&PID_1024");
            using (new Program.HardwareWatcher())
            {
                // PlugIn always names the device's file "device".
                File.Delete(Path.Combine(run.Devices, "device"));

                Assert.Equal(new[] { "detach_device 0" }, run.Calls(1, 15));
            }
        }

        [Fact]
        public void AttachNewDeviceEndsOnAnUnlistedAction()
        {
            StandInRun.AssertCallsFollowScript(() =>
            {
                using (var watcher = new Program.HardwareWatcher())
                {
                    watcher.AttachNewDevice("KEY_ROTATION");
                }
            }, "Key_Rotation UNKNOWN");
        }

        [Fact]
        public void DoSoftwareUpdateStopsTheRunningService()
        {
            StandInRun run = new StandInRun();
            string service = Path.Combine(run.Services, "Ixveren Aratek A600 RD Service");
            File.WriteAllText(service, "");
            // The forms open beforehand are noted so that the single new form afterwards can be
            // taken as the balloon's tray icon.
            Form[] shown = Application.OpenForms.Cast<Form>().ToArray();
            using (var watcher = new Program.HardwareWatcher())
            {
                Assert.False(watcher.AttachNewDevice("DO_SOFTWARE_UPDATE"));
            }

            Assert.False(File.Exists(service));
            // Under Mono a tray icon is a form; the balloon's icon goes once its 30 seconds pass,
            // though this thread runs no message loop.
            Form balloon = Application.OpenForms.Cast<Form>().Except(shown).Single();
            // 31 seconds lets the balloon's 30 seconds run out.
            Thread.Sleep(31000);
            Assert.True(balloon.IsDisposed);
        }
    }
}
