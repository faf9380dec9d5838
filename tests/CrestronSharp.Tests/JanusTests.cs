/*
 * Tests the Janus message handler and debug printers without a device. Peer is a loopback TCP
 * listener that collects each line the handler sends and can send text back. LineHandler treats
 * any input that contains a newline as the answer to the last message. The tests check that
 * messages go out one at a time, in order, only once the link is operational; that an unanswered
 * message is resent and then dropped; and how OnHandleInput's return value treats the input
 * buffer. DebugTests checks the console commands that switch printers on and off by capturing
 * standard output.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Janus.Comms;
using Janus.Debug;
using Janus.MessageHandler;
using Xunit;

namespace CrestronSharp.Tests
{
    /// <summary>
    /// The test's own end of a loopback link: the lines the handler sends, and what it is sent.
    /// It stays up after the test, as a Rig's stand-in does.
    /// </summary>
    sealed class Peer
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back after Start.
        /// </summary>
        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        TcpClient _client;

        public Peer()
        {
            _listener.Start();
            // One background thread accepts the connection and reads it line by line, so Next can
            // wait for lines from the test's thread.
            new Thread(Run) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// The next line received, or null when none comes in time.
        /// </summary>
        public string Next(int milliseconds = 3000)
        {
            string line;
            // Returning null on timeout lets a test assert that nothing was sent.
            return _lines.TryTake(out line, milliseconds) ? line : null;
        }

        public void Send(string text)
        {
            byte[] data = System.Text.Encoding.ASCII.GetBytes(text);
            _client.GetStream().Write(data, 0, data.Length);
        }

        void Run()
        {
            // Send writes on this client, so a test sends only after the handler has connected.
            _client = _listener.AcceptTcpClient();
            // A reset connection ends the reading loop quietly instead of failing the thread.
            try
            {
                var reader = new StreamReader(_client.GetStream());
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    _lines.Add(line);
                }
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Answers are lines: a line ends the answer to the last message sent.
    /// </summary>
    class LineHandler : MessageHandler
    {
        public readonly List<string> Buffers = new List<string>();
        readonly bool _operationalOnConnect;

        public LineHandler(int port, bool operationalOnConnect)
        {
            _operationalOnConnect = operationalOnConnect;
            PING_TIME_PERIOD = 0;
            var comms = new TCPSocketClient();
            comms.Initialise("127.0.0.1", port, 1024);
            Initialize(comms);
        }

        /// <summary>
        /// Moves the handler to OPERATIONAL by hand when OnConnected was held back.
        /// </summary>
        public void GoOperational()
        {
            SetConnectState(OPERATIONAL);
        }

        protected override void OnConnected()
        {
            // Without the base call the handler is connected but not operational, so queued
            // messages wait until GoOperational.
            if (_operationalOnConnect)
            {
                base.OnConnected();
            }
        }

        protected override string OnHandleInput(string inputBuffer, MessageItem lastSent, out bool more, out bool async)
        {
            more = false;
            async = false;
            Buffers.Add(inputBuffer);
            // Returning null keeps the input so far, and the next input arrives appended to it, as
            // "o" then "ok\n" shows. Returning "" after NetworkResponseReceived empties the buffer
            // and lets the next message go.
            if (!inputBuffer.Contains("\n"))
            {
                return null;
            }
            NetworkResponseReceived();
            return "";
        }
    }

    public class MessageHandlerTests
    {
        [Fact]
        public void MessagesGoOutOneAtATimeInOrderOnceOperational()
        {
            var peer = new Peer();
            var handler = new LineHandler(peer.Port, false);
            // Messages queued before and after OpenComms are both held while the handler is not
            // operational.
            handler.AddMessage(new MessageItem("one\n"));
            handler.OpenComms();
            handler.AddMessage(new MessageItem("two\n"));
            Assert.Null(peer.Next(500));

            // Only the first message goes out; the second waits until the peer's line answers it.
            handler.GoOperational();
            Assert.Equal("one", peer.Next());
            Assert.Null(peer.Next(300));
            peer.Send("ok\n");
            Assert.Equal("two", peer.Next());
        }

        [Fact]
        public void AnUnansweredMessageIsSentAgainThenDroppedForTheNext()
        {
            var peer = new Peer();
            var handler = new LineHandler(peer.Port, true);
            var timedOut = new List<object>();
            // With a 300 ms timeout and one resend, "one" is sent twice and OnTimeout gets its
            // message; "two", which has no resend, follows.
            handler.AddMessage(new MessageItem("one\n", 300, 1) { OnTimeout = msg => timedOut.Add(msg.Message) });
            handler.AddMessage(new MessageItem("two\n", 300, 0));
            handler.OpenComms();

            Assert.Equal("one", peer.Next());
            Assert.Equal("one", peer.Next());
            Assert.Equal("two", peer.Next());
            Assert.Equal(new object[] { "one\n" }, timedOut);
        }

        [Fact]
        public void NullKeepsTheInputBufferAndAStringReplacesIt()
        {
            var peer = new Peer();
            var handler = new LineHandler(peer.Port, true);
            handler.AddMessage(new MessageItem("one\n"));
            handler.AddMessage(new MessageItem("two\n"));
            handler.OpenComms();

            Assert.Equal("one", peer.Next());
            // The partial "o" is kept, so the next input reaches the handler as "ok\n" and answers
            // "one". The later "done\n" arrives alone because the empty string cleared the buffer.
            peer.Send("o");
            Thread.Sleep(200);
            peer.Send("k\n");
            Assert.Equal("two", peer.Next());
            peer.Send("done\n");
            Thread.Sleep(200);
            Assert.Equal(new[] { "o", "ok\n", "done\n" }, handler.Buffers);
        }
    }

    public class DebugTests
    {
        [Fact]
        public void DebugOnAndOffTurnThePrintersOnAndOff()
        {
            Printer printer = Manager.CreateSubSystem("DebugTests");
            Printer other = Manager.CreateSubSystem("DebugTestsOther");
            string printed = Captured(() =>
            {
                printer.PrintLine("off at first");
                // Naming a subsystem turns on only that printer. "debug on" with no name turns on
                // all of them, including one created afterwards, and "debug off" turns all off.
                Manager.ConsoleCommand(new[] { "debug", "on", "DebugTests" });
                printer.PrintLine("on by name");
                other.PrintLine("other not on");
                Manager.ConsoleCommand(new[] { "debug", "on" });
                Manager.CreateSubSystem("DebugTestsLater").PrintLine("made later {0}", "on");
                Manager.ConsoleCommand(new[] { "debug", "off" });
                printer.PrintLine("off again");
            });
            // Each printed line is the subsystem name, a colon, a space and the formatted text.
            Assert.Equal("DebugTests: on by name\nDebugTestsLater: made later on\n", printed);
        }

        /// <summary>
        /// What the action prints on standard output.
        /// </summary>
        internal static string Captured(Action action)
        {
            TextWriter console = Console.Out;
            // A "\n" newline keeps the expected text the same on every platform, and finally puts
            // the real output back even if the action throws.
            var output = new StringWriter { NewLine = "\n" };
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }
}
