/*
 * Drives AVSwitchCS through SwitchRig and compares the command lines it sends with expected lists.
 * The traced results show the rig's aliases: inputs 1 and 2 are IN1-BluRay and IN2-Sky, and
 * outputs 1 and 2 are OUT1-Lounge and OUT2-Kitchen. Input and output 3 have no alias and are named
 * IN3 and OUT3 only by auto-configuration. Job tests cover video walls, one-way commands with
 * alias placeholders, serial text and settings, audio input type, favourites, auto-configuration
 * and reboot; rule tests cover wall layout, input change and serial edge cases. Each test waits
 * for its last expected command before comparing the whole list.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace CrestronSharp.Tests
{
    public class SwitchCommandJobTests
    {
        [Fact]
        public void VideoWallCommandsAreBuiltFromTheMaps()
        {
            var rig = new SwitchRig();
            // A wall add first removes the wall, then adds it, places each output with rx, sets
            // the input with tx and forces it active. Here outputs 1 and 2 land at 1:1 and 1:2.
            rig.Driver.AddTobuffer("VW add 1 2 1 1 0 1,2;", "vw");
            // Both commands in one buffer go out; gap passes its four numbers through with a
            // trailing space.
            rig.Driver.AddTobuffer("VW gap 1 1 2 3 4;VW remove 1;", "vw");
            // The second "vw rm 1" comes from VW remove, the last command expected.
            Assert.True(rig.Receives("vw rm 1", 2));
            Assert.Equal(new[]
            {
                "vw rm 1", "vw add 1 2 1", "vw rx 1 OUT1-Lounge:1:1:0", "vw rx 1 OUT2-Kitchen:1:2:0", "vw tx 1 IN1-BluRay", "vw active 1 force",
                "vw gap 1 1 2 3 4 ", "vw rm 1",
            }, rig.Commands);
        }

        [Fact]
        public void OneWayCommandsGetTheAliasesInPlace()
        {
            var rig = new SwitchRig();
            // A command that fails is dropped, and keeps none of the later ones from going out.
            rig.Driver.AddTobuffer("set INPUT_ALIAS[x] on;", "oneway");
            // OUTPUT_ALIAS[1] is replaced in place by a space and OUT1-Lounge, giving "user_index:
            // OUT1-Lounge".
            rig.Driver.AddTobuffer("set user alias user_index:OUTPUT_ALIAS[1]:Remove alpha=1;", "oneway");
            // Each listed index adds a space and its alias, and index 9, which has no alias, adds
            // nothing, so OUTPUT_ALIAS[2,9] becomes " OUT2-Kitchen".
            rig.Driver.AddTobuffer("cec INPUT_ALIAS[1,2] to OUTPUT_ALIAS[2,9] now;", "oneway");
            rig.Driver.AddTobuffer("config set device audio INPUT_ALIAS[1,2] on;", "oneway");
            Assert.True(rig.Receives("config set device audio  IN1-BluRay IN2-Sky on"));
            Assert.Equal(new[]
            {
                "set user alias user_index: OUT1-Lounge:Remove alpha=1", "cec  IN1-BluRay IN2-Sky to  OUT2-Kitchen now", "config set device audio  IN1-BluRay IN2-Sky on",
            }, rig.Commands);
        }

        [Fact]
        public void SerialTextIsSentInHexAndSettingsOnTheNextDeviceList()
        {
            var rig = new SwitchRig();
            // Serial text goes out as the hex of its ASCII bytes: "A B" is 41 20 42. TX names the
            // input's alias and RX the output's.
            rig.Driver.SerialChg("SERIAL_TX 1 A B;");
            rig.Driver.SerialChg("SERIAL_RX 2 ok;");
            // Settings wait for a device list read. The first ReadDeviceList sends rs232mode and
            // rs232setting for the input 1 and output 2 devices by their MAC addresses, and the
            // second read finds none left to send.
            rig.Driver.SerialSettingsChg("config set device rs232setting 9600 INPUT_ALIAS[1]OUTPUT_ALIAS[];config set device rs232setting 9600 INPUT_ALIAS[]OUTPUT_ALIAS[2];");
            rig.ReadDeviceList();
            rig.ReadDeviceList();
            Assert.Equal(new[]
            {
                "config set device rs232 2 41 20 42  IN1-BluRay", "config set device rs232 2 6F 6B  OUT2-Kitchen", "config get devicelist",
                "config set device rs232mode 2 00:1a:2b:00:00:01", "config set device rs232setting 9600  00:1a:2b:00:00:01",
                "config set device rs232mode 2 00:1a:2b:00:01:02", "config set device rs232setting 9600  00:1a:2b:00:01:02",
                "config get devicelist",
            }, rig.Commands);
        }

        [Fact]
        public void AudioInputTypeIsSentPerOutputAndCecOnlyResolves()
        {
            var rig = new SwitchRig();
            // CEC for known outputs sends nothing, while audio input type sends one command per
            // output.
            rig.Driver.ExtractOutputForCEC("1,2", "on");
            rig.Driver.ExtractOutputForAudio("1,2", "hdmi");
            Assert.True(rig.Receives("config set device audio input type hdmi OUT2-Kitchen"));
            Assert.Equal(new[] { "config set device audio input type hdmi OUT1-Lounge", "config set device audio input type hdmi OUT2-Kitchen" }, rig.Commands);
        }

        [Fact]
        public void AFavouriteStoresTheRoutesOfItsOutputsAndSwitchesThemBack()
        {
            // The favourites file is NVRAM/BookMark.txt under the current directory, where the
            // CrestronIO layer maps processor paths; deleting it keeps favourites from an earlier
            // run from being read.
            Directory.CreateDirectory("NVRAM");
            File.Delete(Path.Combine("NVRAM", "BookMark.txt"));
            var rig = new SwitchRig();
            // Favourite 5 stores the routes outputs 1 and 2 have now, written as "1 - comb SW 1;2
            // - comb SW 2;". The SW commands then change both routes.
            rig.Driver.Favourites("FAV_CREATE 1,2=5;");
            rig.Driver.AddTobuffer("SW 1=2;SW 2=1;", "comb");
            rig.ReadDeviceList();
            Assert.True(rig.Reports("SwitchFeedbackDelegate SW 2=1; comb"));

            // Recalling favourite 5 sends video and audio matrix commands that put IN1-BluRay back
            // on OUT1-Lounge and IN2-Sky on OUT2-Kitchen. The next list read then reports SW 2=2
            // again.
            rig.Driver.Favourites("FAV_RECALL =5;");
            rig.ReadDeviceList();
            Assert.True(rig.Reports("SwitchFeedbackDelegate SW 2=2; comb", 2));
            Assert.Equal(new[] { "5:1 - comb SW 1;2 - comb SW 2;" }, File.ReadAllLines(Path.Combine("NVRAM", "BookMark.txt")));
            // The first three commands come before the recall, and only matrix commands are
            // compared.
            Assert.Equal(new[]
            {
                "matrix aset :video IN1-BluRay OUT1-Lounge", "matrix aset :audio IN1-BluRay OUT1-Lounge",
                "matrix aset :video IN2-Sky OUT2-Kitchen", "matrix aset :audio IN2-Sky OUT2-Kitchen",
            }, rig.Commands.Skip(3).Where(c => c.StartsWith("matrix")));
        }

        [Fact]
        public void AutoConfigureNamesTheUnnamedDevicesAndRebootReachesEach()
        {
            var rig = new SwitchRig();
            // A device list read before must not make the named devices look unnamed.
            rig.ReadDeviceList();
            // Auto-configure gives the unnamed devices the ids IN3 and OUT3 by MAC and reads the
            // list again. It then reports success, an empty alias for index 3 on each side, and
            // the route SW 3=3.
            rig.Driver.AutoConfigureAliases();
            Assert.True(rig.Reports("ConfigurationStatusDelegate All alias names are correctly configured."));
            Assert.Equal(1, rig.Count("AliasExtractInDelegate 3 "));
            Assert.Equal(1, rig.Count("AliasExtractOutDelegate 3 "));
            Assert.True(rig.Reports("SwitchFeedbackDelegate SW 3=3; comb"));

            // Reboot addresses every output and then every input, each by its name.
            rig.Driver.RebootAllDevices();
            Assert.True(rig.Receives("config set device reboot IN3"));
            Assert.Equal(new[]
            {
                "config get devicelist", "config set device id IN3 00:1a:2b:00:00:3a", "config set device id OUT3 00:1a:2b:00:01:5f", "config get devicelist",
                "config set device reboot OUT1-Lounge", "config set device reboot OUT2-Kitchen", "config set device reboot OUT3",
                "config set device reboot IN1-BluRay", "config set device reboot IN2-Sky", "config set device reboot IN3",
            }, rig.Commands);
        }

        [Fact]
        public void DebugConsoleTurnsTheDriversPrinterOnAndOff()
        {
            var driver = new AVSwitchCS();
            string printed = DebugTests.Captured(() =>
            {
                driver.ConsoleCommand("debug on");
                // Output 7 has no entry, and the not-found line is printed only while debugging is
                // on.
                driver.ExtractOutputForCEC("7", "on");
                driver.ConsoleCommand("debug off");
                driver.ExtractOutputForCEC("8", "on");
            });
            Assert.Contains("AVSwitchCS: NO OUTPUT FOUND FOR 7IN DICTIONARY", printed);
            Assert.DoesNotContain("FOR 8", printed);
        }
    }

    public class SwitchCommandRuleTests
    {
        [Fact]
        public void AWallIsLaidOutByRowsAndChangeSwapsItsInput()
        {
            var rig = new SwitchRig();
            // With "1 2" instead of "2 1", the second output lands at 2:1 and the first rx carries
            // the 7. Change removes the current IN2-Sky, then sends IN1-BluRay and forces it
            // active.
            rig.Driver.AddTobuffer("VW add 2 1 2 2 7 1,2;VW change 2 1 2;", "vw");
            // Unknown output 9 cuts this buffer short after OUT1's rx: no tx, no active and not
            // even the VW remove 3 behind it go out. The next call's VW remove 4 still does.
            rig.Driver.AddTobuffer("VW add 3 2 1 1 0 1,9;VW remove 3;", "vw");
            Assert.True(rig.Receives("vw rx 3 OUT1-Lounge:1:1:0"));
            rig.Driver.AddTobuffer("VW remove 4;", "vw");
            Assert.True(rig.Receives("vw rm 4"));
            Assert.Equal(new[]
            {
                "vw rm 2", "vw add 2 1 2", "vw rx 2 OUT1-Lounge:1:1:7", "vw rx 2 OUT2-Kitchen:2:1:0", "vw tx 2 IN2-Sky", "vw active 2 force",
                "vw rmtx 2 IN2-Sky", "vw tx 2 IN1-BluRay", "vw active 2 force",
                "vw rm 3", "vw add 3 2 1", "vw rx 3 OUT1-Lounge:1:1:0", "vw rm 4",
            }, rig.Commands);
        }

        [Fact]
        public void SerialSettingsWaitForAnUnmappedPortAndUnknownSerialTargetsSendNothing()
        {
            var rig = new SwitchRig();
            // Input 3 has no alias, so SERIAL_TX 3 sends nothing, while output 1's "y" goes out as
            // 79.
            rig.Driver.SerialChg("SERIAL_TX 3 x;");
            rig.Driver.SerialChg("SERIAL_RX 1 y;");
            // Settings for index 3 find no mapped device on the first list read and wait. Once
            // auto-configure names IN3 and OUT3, its list read sends the settings for both MACs.
            rig.Driver.SerialSettingsChg("config set device rs232setting 115200 INPUT_ALIAS[3]OUTPUT_ALIAS[3];");
            rig.ReadDeviceList();
            rig.Driver.AutoConfigureAliases();
            Assert.True(rig.Receives("config set device rs232setting 115200  00:1a:2b:00:01:5f"));
            Assert.Equal(new[]
            {
                "config set device rs232 2 79  OUT1-Lounge", "config get devicelist",
                "config set device id IN3 00:1a:2b:00:00:3a", "config set device id OUT3 00:1a:2b:00:01:5f", "config get devicelist",
                "config set device rs232mode 2 00:1a:2b:00:00:3a", "config set device rs232setting 115200  00:1a:2b:00:00:3a",
                "config set device rs232mode 2 00:1a:2b:00:01:5f", "config set device rs232setting 115200  00:1a:2b:00:01:5f",
            }, rig.Commands);
        }
    }
}
