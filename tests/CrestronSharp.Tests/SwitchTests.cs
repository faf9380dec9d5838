/*
 * Drives the AVSwitchCS driver over a loopback TCP link to a MatrixStandIn and checks both sides.
 * SwitchRig routes every driver delegate into the rig's recorded feedback, connects, and by
 * default waits for the first device-list report. Tests then feed switch strings through
 * AddTobuffer and compare the commands the matrix received with the feedback the driver raised.
 * RxDataHandler is also tested on its own, for how it splits raw replies into messages.
 */
using System.Collections.Generic;
using System.Linq;
using Devices;
using Xunit;

namespace CrestronSharp.Tests
{
    /// <summary>
    /// The controller driver connected to the controller stand-in, its delegates collected as the
    /// host prints them.
    /// </summary>
    sealed class SwitchRig : Rig
    {
        public readonly MatrixStandIn Matrix;
        public readonly AVSwitchCS Driver = new AVSwitchCS();

        public SwitchRig(string password = null, bool waitForList = true)
        {
            Matrix = new MatrixStandIn(0, password);
            // Started before CreateTCPConnection so that something is listening when the driver
            // connects.
            Matrix.Start();
            // Delegates are assigned before connecting so the connection and login feedback is
            // recorded too.
            Driver.ConnectionStatusDelegate = text => Add("ConnectionStatusDelegate", text);
            Driver.ConnectionStateDelegate = state => Add("ConnectionStateDelegate", state);
            Driver.ConfigurationStatusDelegate = text => Add("ConfigurationStatusDelegate", text);
            Driver.AliasExtractInDelegate = (number, name) => Add("AliasExtractInDelegate", number, name);
            Driver.AliasExtractOutDelegate = (number, name) => Add("AliasExtractOutDelegate", number, name);
            Driver.SwitchFeedbackDelegate = (command, type) => Add("SwitchFeedbackDelegate", command, type);
            Driver.VideoSwitchFeedbackDelegate = text => Add("VideoSwitchFeedbackDelegate", text);
            Driver.AudioSwitchFeedbackDelegate = text => Add("AudioSwitchFeedbackDelegate", text);
            Driver.UsbSwitchFeedbackDelegate = text => Add("UsbSwitchFeedbackDelegate", text);
            Driver.CreateTCPConnection("127.0.0.1", (ushort)Matrix.Port, 0);
            if (waitForList)
            {
                Assert.True(Reports("ConfigurationStatusDelegate 2 alias names are incorrectly configured."), "first device list");
            }
        }

        protected override DeviceStandIn Device => Matrix;

        /// <summary>
        /// What the controller received after its first device list.
        /// </summary>
        public IEnumerable<string> Commands
        {
            // Example: received login, password, "config get devicelist", then "matrix aset :video
            // ...": only the aset line is returned. Only the first list request is skipped, so
            // later list reads show up here.
            get { return Matrix.Received.SkipWhile(c => c != "config get devicelist").Skip(1); }
        }

        /// <summary>
        /// Re-reads the device list through the heartbeat, as a poll does, and waits until the
        /// driver has read it.
        /// </summary>
        public void ReadDeviceList()
        {
            // The count is taken before the heartbeat so that the wait is for a new status report,
            // not an earlier one.
            int lists = Count(f => f.StartsWith("ConfigurationStatusDelegate"));
            Driver.SendHeartbeatEvent();
            Assert.True(Eventually.True(() => Count(f => f.StartsWith("ConfigurationStatusDelegate")) > lists));
        }
    }

    public class SwitchJobTests
    {
        [Fact]
        public void ConnectsLogsInAndMapsTheDevices()
        {
            var rig = new SwitchRig();
            // Login comes first, then the list request, and nothing else is sent before switching.
            Assert.Equal(new[] { "USERNAME_PLACEHOLDER", "PASSWORD_PLACEHOLDER", "config get devicelist" }, rig.Matrix.Received);
            Assert.Equal(1, rig.Count("ConnectionStatusDelegate CONNECTED"));
            Assert.Equal(1, rig.Count("ConnectionStateDelegate 1"));
            Assert.Equal(1, rig.Count("AliasExtractInDelegate 1 BluRay"));
            Assert.Equal(1, rig.Count("AliasExtractInDelegate 2 Sky"));
            Assert.Equal(1, rig.Count("AliasExtractOutDelegate 1 Lounge"));
            Assert.Equal(1, rig.Count("AliasExtractOutDelegate 2 Kitchen"));
            Assert.True(rig.Reports("SwitchFeedbackDelegate SW 1=1; comb"));
            Assert.True(rig.Reports("SwitchFeedbackDelegate SW 2=2; comb"));

            // A poll time of 50 re-reads the list, and the test expects the status line a third
            // time.
            rig.Driver.SetPollTime(50);
            Assert.True(rig.Reports("ConfigurationStatusDelegate 2 alias names are incorrectly configured.", 3));
            rig.Driver.SetPollTime(0);
            int named = rig.Count("AliasExtractInDelegate 1 BluRay");
            // Reinitialise maps the names again without a second CONNECTED report.
            rig.Driver.Reinitialise();
            Assert.True(rig.Reports("AliasExtractInDelegate 1 BluRay", named + 1));
            Assert.Equal(1, rig.Count("ConnectionStatusDelegate CONNECTED"));

            // A re-read list maps a renamed input under its new name, and a receiver named IN#
            // is an incorrect alias that stops none of the list.
            rig.Driver.AddTobuffer("config set device id IN1-Roku 00:1a:2b:00:00:01;config set device id IN7-Bad 00:1a:2b:00:01:5f;", "oneway");
            rig.ReadDeviceList();
            // Input 1 now resolves to the renamed IN1-Roku.
            rig.Driver.AddTobuffer("SW 1=1;", "video");
            Assert.True(rig.Receives("matrix aset :video IN1-Roku OUT1-Lounge"));
        }

        [Fact]
        public void SwitchingSendsVideoAndAudioAndReportsTheTablesAndTheNewRoutes()
        {
            var rig = new SwitchRig();
            // Outputs come before "=" and the input after, so outputs 1 and 2 take input 2. "comb"
            // sends a video command and then an audio command.
            rig.Driver.AddTobuffer("SW 1,2=2;", "comb");
            // This waits for the last table line so that both commands have arrived before
            // Commands is compared.
            Assert.True(rig.Reports("AudioSwitchFeedbackDelegate audio matrix get IN2-Sky OUT2-Kitchen\r\n"));
            Assert.Equal(new[] { "matrix aset :video IN2-Sky OUT1-Lounge OUT2-Kitchen", "matrix aset :audio IN2-Sky OUT1-Lounge OUT2-Kitchen" }, rig.Commands);
            Assert.Equal(1, rig.Count("VideoSwitchFeedbackDelegate video matrix get IN2-Sky OUT1-Lounge\r\n"));
            Assert.Equal(1, rig.Count("VideoSwitchFeedbackDelegate video matrix get IN2-Sky OUT2-Kitchen\r\n"));
            Assert.Equal(1, rig.Count("AudioSwitchFeedbackDelegate audio matrix get IN2-Sky OUT1-Lounge\r\n"));

            rig.ReadDeviceList();
            // After the re-read, 2=2 is reported a second time and 1=2 appears, while 1=1 stays at
            // its single report from the first list.
            Assert.True(rig.Reports("SwitchFeedbackDelegate SW 2=2; comb", 2));
            Assert.Equal(1, rig.Count("SwitchFeedbackDelegate SW 1=2; comb"));
            Assert.Equal(1, rig.Count("SwitchFeedbackDelegate SW 1=1; comb"));
        }

        [Fact]
        public void RxDataHandlerSplitsTablesIntoOneMessageALine()
        {
            var handler = new RxDataHandler();
            var messages = new List<string>();
            handler.CompleteMessageReceived += messages.Add;
            // The trailing "matrix infor" is incomplete, so nothing is raised until the next chunk
            // completes it.
            handler.RxData("$ matrix aset :audio IN1 OUT1 OUT2\r\nmatrix infor");
            Assert.Empty(messages);
            handler.RxData("mation:\r\nIN1 OUT1\r\nIN1 OUT2\r\n\r\n$ config get devicelist\r\n0 = { id = \"IN1\" }\r\n\r\n");
            handler.RxData("1 alias is IN1\r\n2 alias is OUT1\r\n\r\n");
            // Each table line becomes an "audio matrix get" message. The device-list block
            // produces none, while the alias lines and the blank line after them are passed on as
            // they are.
            Assert.Equal(new[] { "audio matrix get IN1 OUT1\r\n", "audio matrix get IN1 OUT2\r\n", "1 alias is IN1\r\n", "2 alias is OUT1\r\n", "\r\n" }, messages);
        }
    }

    public class SwitchRuleTests
    {
        [Fact]
        public void ARefusedLoginIsTriedAgainAndNothingIsConnected()
        {
            var rig = new SwitchRig("secret", false);
            // The second username shows that the refused login is tried again.
            Assert.True(rig.Receives("USERNAME_PLACEHOLDER", 2));
            Assert.Equal(new[] { "USERNAME_PLACEHOLDER", "PASSWORD_PLACEHOLDER", "USERNAME_PLACEHOLDER" }, rig.Matrix.Received.Take(3));
            Assert.Equal(0, rig.Count("ConnectionStatusDelegate CONNECTED"));
            Assert.DoesNotContain("config get devicelist", rig.Matrix.Received);
        }

        [Fact]
        public void SwitchesAreBatchedPerTypeAndWaitForTheirEnd()
        {
            var rig = new SwitchRig();
            // Both comb pairs go into one command per type, joined by a comma.
            rig.Driver.AddTobuffer("SW 1=2;SW 2=1;", "comb");
            // "SW 1=" is held until "1;" completes it, and it is sent as a separate video batch.
            rig.Driver.AddTobuffer("SW 1=", "video");
            rig.Driver.AddTobuffer("1;", "video");
            rig.Driver.AddTobuffer("SW 2=2;", "audio");
            // This waits for the last batch before comparing, so all four commands are present.
            Assert.True(rig.Receives("matrix aset :audio IN2-Sky OUT2-Kitchen"));
            Assert.Equal(new[]
            {
                "matrix aset :video IN2-Sky OUT1-Lounge,IN1-BluRay OUT2-Kitchen",
                "matrix aset :audio IN2-Sky OUT1-Lounge,IN1-BluRay OUT2-Kitchen",
                "matrix aset :video IN1-BluRay OUT1-Lounge",
                "matrix aset :audio IN2-Sky OUT2-Kitchen",
            }, rig.Commands);
        }

        [Fact]
        public void AnUnknownInputOrOutputSendsNothing()
        {
            var rig = new SwitchRig();
            // Output 3 and input 3 are unknown, and so is input 0. Only the last line is valid, so
            // the Commands check shows the earlier lines sent nothing.
            rig.Driver.AddTobuffer("SW 3=1;", "comb");
            rig.Driver.AddTobuffer("SW 1,2=3;", "comb");
            rig.Driver.AddTobuffer("SW 1=0;", "video");
            rig.Driver.AddTobuffer("SW 2=1;", "video");
            Assert.True(rig.Receives("matrix aset :video IN1-BluRay OUT2-Kitchen"));
            Assert.Equal(new[] { "matrix aset :video IN1-BluRay OUT2-Kitchen" }, rig.Commands);
        }
    }
}
