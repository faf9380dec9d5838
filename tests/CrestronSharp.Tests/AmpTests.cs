/*
 * Drives CrestronSharpCS against an AmpStandIn over loopback TCP and checks both ends: the command
 * strings the amplifier receives and the callbacks the driver raises. Each callback is recorded as
 * its delegate name followed by its arguments joined by spaces, so "AnalogOutArrayCallbackFn 6 2
 * 50" is join 6, zone 2, value 50. AmpRig connects and waits out the first poll before a test
 * starts, and Flush lets a test wait until its queued commands have gone out. Job tests follow
 * each control through its command and its feedback. Rule tests check the limits the driver keeps
 * per model and range, and the last one feeds the message handler directly.
 */
using System;
using System.Linq;
using System.Threading;
using Devices;
using Janus.Comms;
using Janus.MessageHandler;
using Xunit;

namespace CrestronSharp.Tests
{
    /// <summary>
    /// The amplifier driver connected to the amplifier stand-in, its callbacks collected as the
    /// host prints them.
    /// </summary>
    sealed class AmpRig : Rig
    {
        public readonly AmpStandIn Amp = new AmpStandIn(0, 8);
        public readonly CrestronSharpCS Driver = new CrestronSharpCS();

        public AmpRig(int model)
        {
            Amp.Start();
            // Each callback is stored under its delegate's name, so a test can match the whole
            // report as one string.
            Driver.AnalogOutCallbackFn = (join, value) => Add("AnalogOutCallbackFn", join, value);
            Driver.DigitalOutCallbackFn = (join, value) => Add("DigitalOutCallbackFn", join, value);
            Driver.StrOutCallbackFn = (join, text) => Add("StrOutCallbackFn", join, text);
            Driver.StrOutArrayCallbackFn = (join, zone, text) => Add("StrOutArrayCallbackFn", join, zone, text);
            Driver.AnalogOutArrayCallbackFn = (join, zone, value) => Add("AnalogOutArrayCallbackFn", join, zone, value);
            Driver.DigitalOutArrayCallbackFn = (join, zone, value) => Add("DigitalOutArrayCallbackFn", join, zone, value);
            // The last argument is the model the tests vary; they treat model 2 as the M4800,
            // whose panel zones 9 and 10 are amplifier zones 5 and 6.
            Driver.init("127.0.0.1", Amp.Port, 0, model);
            // Join 5 for zone 8 is the loudness report answering Z8loudness?, the last query of
            // the first poll, so the rig is ready only once that whole poll has been reported.
            Assert.True(Eventually.True(() => Count("DigitalOutArrayCallbackFn 5 8 0") == 1), "first poll");
        }

        /// <summary>
        /// Rig's Receives counts the commands this amplifier has received.
        /// </summary>
        protected override DeviceStandIn Device => Amp;

        /// <summary>
        /// Sends a command that always goes out and waits for it: what was queued before it has
        /// gone out by then.
        /// </summary>
        public void Flush()
        {
            // Each poll sends MUTE? and ends with Z8loudness?, so the MUTE? count seen so far plus
            // one is the Z8loudness? total that the heartbeat's poll reaches. Right after
            // construction one MUTE? has arrived, so this waits for the second Z8loudness?.
            // Messages go out one at a time in order, so anything queued earlier has been received
            // by then.
            int times = Amp.Received.Count(c => c == "MUTE?") + 1;
            Driver.MessageSendHeartbeat();
            Assert.True(Receives("Z8loudness?", times));
        }
    }

    public class AmpJobTests
    {
        [Fact]
        public void ConnectsPollsReportsZonesAndReconnectsAfterADrop()
        {
            var rig = new AmpRig(3);
            Assert.Equal(1, rig.Count("StrOutCallbackFn 1 CONNECTED"));
            Assert.Equal(1, rig.Count("DigitalOutCallbackFn 1 1"));
            // The first poll is exactly ten commands: SYSTEMstat?, MUTE? and a loudness query for
            // each of zones 1 to 8. This is why other tests skip ten received commands to reach
            // their own.
            Assert.Equal(new[] { "SYSTEMstat?", "MUTE?" }.Concat(Enumerable.Range(1, 8).Select(z => "Z" + z + "loudness?")), rig.Amp.Received);
            // That poll makes every zone report once: power off on join 1, source 1 on join 9,
            // volume 20 on join 6, bass and treble 10 on joins 7 and 8, mute off on join 10 and
            // loudness off on join 5.
            foreach (int zone in Enumerable.Range(1, 8))
            {
                Assert.Equal(1, rig.Count("DigitalOutArrayCallbackFn 1 " + zone + " 0"));
                Assert.Equal(1, rig.Count("AnalogOutArrayCallbackFn 9 " + zone + " 1"));
                Assert.Equal(1, rig.Count("AnalogOutArrayCallbackFn 6 " + zone + " 20"));
                Assert.Equal(1, rig.Count("AnalogOutArrayCallbackFn 7 " + zone + " 10"));
                Assert.Equal(1, rig.Count("AnalogOutArrayCallbackFn 8 " + zone + " 10"));
                Assert.Equal(1, rig.Count("DigitalOutArrayCallbackFn 10 " + zone + " 0"));
                Assert.Equal(1, rig.Count("DigitalOutArrayCallbackFn 5 " + zone + " 0"));
            }

            // Stopping the amplifier drops the connection, which the driver reports on the text
            // join and on digital join 1. The driver connects again by itself once the amplifier
            // is back, hence a second CONNECTED.
            rig.Amp.Stop();
            Assert.True(rig.Reports("StrOutCallbackFn 1 DISCONNECTED"));
            Assert.True(rig.Reports("DigitalOutCallbackFn 1 0"));
            rig.Amp.Start();
            Assert.True(rig.Reports("StrOutCallbackFn 1 CONNECTED", 2));
            // The heartbeat starts a fresh poll, and its SYSTEMstat? is the second one received.
            rig.Driver.MessageSendHeartbeat();
            Assert.True(rig.Receives("SYSTEMstat?", 2));
        }

        [Fact]
        public void PowerSwitchesAZone()
        {
            var rig = new AmpRig(3);
            rig.Driver.setPower(2, 1, "Z");
            Assert.True(rig.Receives("Z2on"));
            Assert.True(rig.Reports("DigitalOutArrayCallbackFn 1 2 1"));
            rig.Driver.setPower(2, 0, "Z");
            Assert.True(rig.Receives("Z2off"));
            // Two off reports are needed because the first came from the initial poll.
            Assert.True(rig.Reports("DigitalOutArrayCallbackFn 1 2 0", 2));
            // With zone 2 in group 1, switching the group sends GRP1on, and the grouped zone
            // reports power on a second time.
            rig.Driver.setGroup(2, 1);
            rig.Driver.setPower(1, 1, "GRP");
            Assert.True(rig.Receives("GRP1on"));
            Assert.True(rig.Reports("DigitalOutArrayCallbackFn 1 2 1", 2));
        }

        [Fact]
        public void VolumeIsSetAndSteppedForZonesAndGroups()
        {
            var rig = new AmpRig(3);
            // A level that is set is reported at once and sent as Z2setvol50.
            rig.Driver.setVolume(2, 50, "Z");
            Assert.True(rig.Reports("AnalogOutArrayCallbackFn 6 2 50"));
            Assert.True(rig.Receives("Z2setvol50"));
            // Each volume step moves by 2: 50 goes to 52, and stepping down returns to 50, so
            // Z2setvol50 is sent a second time.
            rig.Driver.setVolumeStep(2, 1, "Z");
            Assert.True(rig.Receives("Z2setvol52"));
            rig.Driver.setVolumeStep(2, 0, "Z");
            Assert.True(rig.Receives("Z2setvol50", 2));

            rig.Driver.setGroup(2, 3);
            // A group step goes out as GRP3vol+ rather than as a level, and zone 2's level, 51
            // here, comes back from the amplifier's answer.
            rig.Driver.setVolumeStep(3, 1, "GRP");
            Assert.True(rig.Receives("GRP3vol+"));
            // The amplifier's answer is held back by the throttle, then reported.
            Assert.True(rig.Reports("AnalogOutArrayCallbackFn 6 2 51"));

            // Past the throttle the group's steps report at once; another zone's held-back level
            // then brings back none of zone 2's.
            Thread.Sleep(2500);
            // Two group steps after the throttle window bring zone 2 to 53.
            rig.Driver.setVolumeStep(3, 1, "GRP");
            rig.Driver.setVolumeStep(3, 1, "GRP");
            Assert.True(rig.Reports("AnalogOutArrayCallbackFn 6 2 53"));
            // Zone 3's level is reported at least twice, yet zone 2's 51 is still counted only
            // once, so a held-back answer for another zone replays nothing of zone 2's.
            rig.Driver.setVolume(3, 40, "Z");
            Assert.True(rig.Reports("AnalogOutArrayCallbackFn 6 3 40", 2));
            Assert.Equal(1, rig.Count("AnalogOutArrayCallbackFn 6 2 51"));
            // Zone 2's own step starts from the 53 learned through the group: 53 plus 2 sends
            // Z2setvol55.
            rig.Driver.setVolumeStep(2, 1, "Z");
            Assert.True(rig.Receives("Z2setvol55"));
        }

        [Fact]
        public void BassAndTrebleAreSentOnTheAmplifiersScale()
        {
            var rig = new AmpRig(3);
            // Bass and treble run 0 to 20 on the panel and are sent as the panel value less 10.
            // Bass 14 goes out as setbass4 and treble 7 as settreble-3; stepping bass up gives 5
            // and stepping treble down gives -4.
            rig.Driver.setBass(2, 14, "Z");
            rig.Driver.setTreble(2, 7, "Z");
            rig.Driver.setBassStep(2, 1, "Z");
            rig.Driver.setTrebleStep(2, 0, "Z");
            Assert.True(rig.Receives("Z2settreble-4"));
            // After skipping the first poll's ten commands, exactly these four remain, in call
            // order.
            Assert.Equal(new[] { "Z2setbass4", "Z2settreble-3", "Z2setbass5", "Z2settreble-4" }, rig.Amp.Received.Skip(10));
            // Feedback is back on the panel scale: amplifier bass 5 reports 15 on join 7, and
            // treble -4 reports 6 on join 8.
            Assert.True(rig.Reports("AnalogOutArrayCallbackFn 7 2 15"));
            Assert.True(rig.Reports("AnalogOutArrayCallbackFn 8 2 6"));
        }

        [Fact]
        public void MuteAndLoudnessAreSetAndPolled()
        {
            var rig = new AmpRig(3);
            // Mute goes out as Z3mute and loudness as Z3loudness1, and joins 10 and 5 report them
            // for zone 3.
            rig.Driver.setMute(3, 1, "Z");
            rig.Driver.setLoudness(3, 1, "Z");
            Assert.True(rig.Receives("Z3mute"));
            Assert.True(rig.Receives("Z3loudness1"));
            Assert.True(rig.Reports("DigitalOutArrayCallbackFn 10 3 1"));
            Assert.True(rig.Reports("DigitalOutArrayCallbackFn 5 3 1"));

            // The polls' answers carry no zone: the mute list and the loudness tag give it.
            rig.Flush();
            // After Flush's poll, zone 3 reports mute and loudness on a second time, and zone 2
            // reports both off twice, once per poll.
            Assert.True(rig.Reports("DigitalOutArrayCallbackFn 10 3 1", 2));
            Assert.True(rig.Reports("DigitalOutArrayCallbackFn 5 3 1", 2));
            Assert.Equal(2, rig.Count("DigitalOutArrayCallbackFn 10 2 0"));
            Assert.Equal(2, rig.Count("DigitalOutArrayCallbackFn 5 2 0"));

            // A loudness reply may give its state as text.
            rig.Driver.OnCompleteMessageReceived("Z4loudness on", "LOUDNESS");
            Assert.Equal(1, rig.Count("DigitalOutArrayCallbackFn 5 4 1"));
        }

        [Fact]
        public void SourceSwitchesAZoneAndAGroupedZoneOnlyWithItsGroup()
        {
            var rig = new AmpRig(3);
            // On model 3, source 4 goes out as MX4 and reports 4 on join 9.
            rig.Driver.setSource(2, 4, "Z");
            Assert.True(rig.Receives("Z2sourceMX4"));
            Assert.True(rig.Reports("AnalogOutArrayCallbackFn 9 2 4"));

            rig.Driver.setGroup(2, 3);
            Assert.True(rig.Reports("DigitalOutArrayCallbackFn 13 2 1"));
            // While zone 2 is grouped its own source command is not sent; the group's command is,
            // and zone 2's source follows it to 5.
            rig.Driver.setSource(2, 5, "Z");
            rig.Driver.setSource(3, 5, "GRP");
            Assert.True(rig.Receives("GRP3sourceMX5"));
            Assert.DoesNotContain("Z2sourceMX5", rig.Amp.Received);
            Assert.True(rig.Reports("AnalogOutArrayCallbackFn 9 2 5"));

            // A source reply may put a comma before the source.
            rig.Driver.OnCompleteMessageReceived("Z4source,BX1a", "SOURCE");
            Assert.Equal(1, rig.Count("AnalogOutArrayCallbackFn 9 4 15"));
        }

        [Fact]
        public void GroupTogglesMembership()
        {
            var rig = new AmpRig(3);
            // The first call joins zone 2 to group 3 (Z2incGRP3) and turns join 13 on; in the same
            // step, join 11 for zone 2 is reported off once.
            rig.Driver.setGroup(2, 3);
            Assert.True(rig.Reports("DigitalOutArrayCallbackFn 13 2 1"));
            Assert.Equal(1, rig.Count("DigitalOutArrayCallbackFn 11 2 0"));
            // The same call again leaves the group, sent as group 0, and turns join 13 off; after
            // the first poll, just these two commands were received.
            rig.Driver.setGroup(2, 3);
            Assert.True(rig.Receives("Z2incGRP0"));
            Assert.True(rig.Reports("DigitalOutArrayCallbackFn 13 2 0"));
            Assert.Equal(new[] { "Z2incGRP3", "Z2incGRP0" }, rig.Amp.Received.Skip(10));
        }

        [Fact]
        public void StatusTableGivesZoneFeedbackPerModel()
        {
            // Model 2 is the M4800. The table is a header line plus five CRLF-separated rows, each
            // with power on, volume 40, bass -4 and treble 2; rows 1 to 4 are on input MX3 and row
            // 5 on DXb.
            var rig = new AmpRig(2);
            string row = "Zone {0}, {0}, on, {1}, 40, -4, 2, 0, 2, 30, 1,";
            rig.Driver.parseSystemStat("Zone, Number, Power, Input,\r\n" + string.Join("\r\n",
                Enumerable.Range(1, 5).Select(zone => string.Format(row, zone, zone == 5 ? "DXb" : "MX3"))));

            // Row 1 gives power on, source 3 and volume 40, with bass -4 and treble 2 moved to the
            // panel scale as 6 and 12.
            Assert.Equal(1, rig.Count("DigitalOutArrayCallbackFn 1 1 1"));
            Assert.Equal(1, rig.Count("AnalogOutArrayCallbackFn 9 1 3"));
            Assert.Equal(1, rig.Count("AnalogOutArrayCallbackFn 6 1 40"));
            Assert.Equal(1, rig.Count("AnalogOutArrayCallbackFn 7 1 6"));
            Assert.Equal(1, rig.Count("AnalogOutArrayCallbackFn 8 1 12"));
            Assert.Equal(1, rig.Count("DigitalOutArrayCallbackFn 12 1 1"));
            // On the M4800 the fifth row is panel zone 9.
            Assert.Equal(1, rig.Count("DigitalOutArrayCallbackFn 1 9 1"));
            // DXb reports as source 10, and nothing is reported for panel zone 5.
            Assert.Equal(1, rig.Count("AnalogOutArrayCallbackFn 9 9 10"));
            Assert.Equal(0, rig.Count("DigitalOutArrayCallbackFn 1 5 1"));
        }

        [Fact]
        public void DebugConsoleTurnsTheDriversPrinterOnAndOff()
        {
            // The driver is never initialised, because the console command and the printer need no
            // connection.
            var driver = new CrestronSharpCS();
            string printed = DebugTests.Captured(() =>
            {
                driver.ConsoleCommand("debug on");
                driver.setPower(1, 1, "Z");
                driver.ConsoleCommand("debug off");
                driver.setPower(2, 1, "Z");
            });
            Assert.Contains("CrestronSharpCS: Debugging has been enabled", printed);
            // Only the call made while debugging is on is printed, prefixed with the driver's
            // name.
            Assert.Contains("CrestronSharpCS: setPower - zone: 1 state: 1 Type: Z", printed);
            Assert.DoesNotContain("setPower - zone: 2", printed);
        }
    }

    public class AmpRuleTests
    {
        [Fact]
        public void M4800PanelZones9And10AreAmpZones5And6AndOthersAreNotSent()
        {
            var rig = new AmpRig(2);
            // Panel zones 9 and 10 are sent as Z5 and Z6, while panel zones 6 and 7 send nothing,
            // so the next command received is the SYSTEMstat? of Flush's poll.
            rig.Driver.setPower(9, 1, "Z");
            rig.Driver.setPower(10, 1, "Z");
            rig.Driver.setPower(6, 1, "Z");
            rig.Driver.setVolume(7, 30, "Z");
            rig.Flush();
            Assert.Equal(new[] { "Z5on", "Z6on", "SYSTEMstat?" }, rig.Amp.Received.Skip(10).Take(3));
            Assert.True(rig.Reports("DigitalOutArrayCallbackFn 1 9 1"));
            Assert.True(rig.Reports("DigitalOutArrayCallbackFn 1 10 1"));
        }

        [Theory]
        [InlineData(1, "4,13,14,15", "Z1sourceDXa,Z1sourceDXb,Z1sourceLX")]
        [InlineData(2, "4,5,9,13", "Z1sourceMX4,Z1sourceDXa")]
        [InlineData(3, "10,11", "Z1sourceDXb")]
        public void EachModelTakesItsOwnSources(int model, string sources, string sent)
        {
            // Each model maps panel source numbers onto its own inputs and sends nothing for the
            // rest. Model 1 sends DXa, DXb and LX for 13, 14 and 15 but nothing for 4. Model 2
            // sends MX4 and DXa for 4 and 13 and nothing for 5 or 9. Model 3 sends DXb for 10 and
            // nothing for 11.
            var rig = new AmpRig(model);
            foreach (string source in sources.Split(','))
            {
                rig.Driver.setSource(1, int.Parse(source), "Z");
            }
            rig.Flush();
            // The expected commands must be followed directly by Flush's SYSTEMstat?, which shows
            // nothing else was sent in between.
            Assert.Equal(sent.Split(',').Append("SYSTEMstat?"), rig.Amp.Received.Skip(10).Take(sent.Split(',').Length + 1));
        }

        [Fact]
        public void OutOfRangeLevelsAreNotSentAndStepsStopAtTheEnds()
        {
            var rig = new AmpRig(3);
            // Volume 150, bass 21 and treble -1 are out of range and send nothing. Volume 99 is
            // sent, and a step of 2 from it stops at 100. Bass 0 is sent as -10, and a step down
            // sends -10 again; treble 20 is sent as 10, and a step up sends 10 again.
            rig.Driver.setVolume(2, 150, "Z");
            rig.Driver.setBass(2, 21, "Z");
            rig.Driver.setTreble(2, -1, "Z");
            rig.Driver.setVolume(2, 99, "Z");
            rig.Driver.setVolumeStep(2, 1, "Z");
            rig.Driver.setBass(2, 0, "Z");
            rig.Driver.setBassStep(2, 0, "Z");
            rig.Driver.setTreble(2, 20, "Z");
            rig.Driver.setTrebleStep(2, 1, "Z");
            rig.Flush();
            Assert.Equal(new[] { "Z2setvol99", "Z2setvol100", "Z2setbass-10", "Z2setbass-10", "Z2settreble10", "Z2settreble10", "SYSTEMstat?" },
                rig.Amp.Received.Skip(10).Take(7));
        }

        [Fact]
        public void ACommandErrorIsDroppedAndTheNextMessageStillGetsItsAnswer()
        {
            var rig = new AmpRig(3);
            // This second handler opens its own connection to the amplifier and queues messages
            // onto it directly.
            var handler = new CrestronSharpMsgHandler(rig.Driver);
            var comms = new TCPSocketClient();
            comms.Initialise("127.0.0.1", rig.Amp.Port, 32000);
            handler.Initialize(comms);
            handler.OpenComms();
            // With a 300 ms timeout and one resend, Z4bogus is sent twice and then dropped; Z4on
            // behind it is still sent and answered, and zone 4 reports on.
            handler.SendMessage(new MessageItem("Z4bogus\r", "DIRECT_SEND", 300, 1));
            handler.SendMessage(new MessageItem("Z4on\r", "POWER4", 10000, 3));

            Assert.True(rig.Reports("DigitalOutArrayCallbackFn 1 4 1"));
            Assert.Equal(2, rig.Amp.Received.Count(c => c == "Z4bogus"));

            // An echo behind other text is taken out where it stands, and the text before it is kept.
            new InputOf(rig.Driver).Handle("Z5on\r\nZ2setvol50\rZ2vol50\r\n", new MessageItem("Z2setvol50\r", "VOLUME2", 10000, 3));
            Assert.Equal(1, rig.Count("DigitalOutArrayCallbackFn 1 5 1"));
        }

        /// <summary>
        /// Hands the amplifier's message handler its input as the connection does.
        /// </summary>
        sealed class InputOf : CrestronSharpMsgHandler
        {
            /// <summary>
            /// PollTime is zeroed for this handler, which is never given a connection and only gets
            /// input through Handle.
            /// </summary>
            public InputOf(CrestronSharpCS parent)
                : base(parent)
            {
                PollTime = 0;
            }

            /// <summary>
            /// Calls the protected OnHandleInput as a connection would, discarding its result and
            /// its out values.
            /// </summary>
            public void Handle(string input, MessageItem lastSent)
            {
                bool more;
                bool async;
                OnHandleInput(input, lastSent, out more, out async);
            }
        }
    }
}
