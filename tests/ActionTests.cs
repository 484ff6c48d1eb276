using Xunit;

namespace VELLENO.WIN._002.Tests
{
    public class ActionTests
    {
        // Each script is the native stand-in's answers, one call a part; the run must make
        // exactly these calls and then return.
        [Theory]
        [InlineData("Initialize_process 0;Start_RDservice 0;Init DO_SOFTWARE_UPDATE")]
        [InlineData("Initialize_process -5;Start_RDservice 0;detach_device 0")]
        [InlineData("Initialize_process 0;Start_RDservice -1")]
        public void DoWorkActsOnTheInitResult(string script)
        {
            StandInRun.AssertCallsFollowScript(Program.DoWork, script);
        }

        [Theory]
        [InlineData("Init KEY_ROTATION;Key_Rotation SOFTWARE_UPDATE;Software_Update UIDAI_CERT_UPDATE;uidai_cert_update DO_SOFTWARE_UPDATE")]
        // A failed force update is retried; with no last access file, keys are rotated.
        [InlineData("Init NO_ACTION_NECESSARY;uidai_cert_force_update 1;uidai_cert_force_update 0;Key_Rotation DO_SOFTWARE_UPDATE")]
        [InlineData("Init UNKNOWN_ACTION;Init INIT_RETRY;Init DO_SOFTWARE_UPDATE")]
        public void ProcessMCFollowsEachNextAction(string script)
        {
            StandInRun.AssertCallsFollowScript(Program.ProcessMC, script);
        }

        [Fact]
        public void CheckTimeZoneAcceptsTheIndiaZone()
        {
            Assert.True(Program.CheckTimeZone());
        }
    }
}
