/*
 * Adapts the queued message handler to a Crestron device link by reading bytes as Latin1 and
 * replacing the base ping with a poll. Each reply has the echo of the last command removed and is
 * then handled in one of two ways: text holding a blank line goes whole to the parent's status
 * parser, and anything else is split into CRLF lines passed to the parent with the last message's
 * tag.
 */
using System;
using System.Threading;
using System.Collections.Generic;

using Janus.MessageHandler;
using Janus.Debug;

using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO; 


namespace CrestronSharp
{
    class CrestronSharpMsgHandler : Janus.MessageHandler.MessageHandler
    {
        private Printer _debug;
        private CrestronSharpCS _parent;
        public string DebugSystem
        {
            get { return _debug.Name; }
        }

        public int PollTime = 60000;
        private Janus.Timer.AsyncTimer _pollTimer = null;

        public CrestronSharpMsgHandler(CrestronSharpCS parent)
        {
            _debug = Manager.CreatePrinter(this);
            _parent = parent;
            // A value of 0 keeps the base's ping timer from ever starting, so the poll timer here
            // is the only idle action.
            PING_TIME_PERIOD = 0;
            this.ENCODING = BYTE_ENCODING;
        }

        internal void SendMessage(MessageItem messageItem)
        {
            AddMessage(messageItem);
        }

        /// <summary>
        /// The base calls this under its lock when an answer leaves the queue empty. Each call
        /// replaces the earlier poll timer. When PollTime is 0 or less, the new timer is left
        /// unarmed.
        /// </summary>
        protected override void SendNextPoll()
        {
            if (_pollTimer != null)
            {
                _pollTimer.Stop();
            }
            _pollTimer = new Janus.Timer.AsyncTimer("Poll");
            _pollTimer.Callback = PollTimeOut;
            if (PollTime > 0)
                _pollTimer.CreateTimer(PollTime);
        }

        private void PollTimeOut(Janus.Timer.AsyncTimer firedBy)
        {
            _debug.PrintLine("_pollTimeOut()");
            if (_pollTimer != null)
            {
                _pollTimer.Stop();
                _pollTimer = null;
            }

            _parent.MessageSendHeartbeat();
        }

        private void printChars(string name, string toPrint)
        {
            foreach (char c in toPrint)
            {
                _debug.PrintLine(name + "::" + Convert.ToInt32(c).ToString("x"));
            }
        }

        protected override string OnHandleInput(string inputBuffer, MessageItem lastSent, out bool more, out bool async)
        {

            string lastMsg = lastSent.Message.ToString();
            more = false;
            async = false;

            if (inputBuffer == null || inputBuffer.Length == 0)
            {
                return null;
            }

            // Returning null keeps the base's buffer unchanged and signals no answer, so the
            // pending message waits on its answer timer.
            if (inputBuffer.IndexOf("xx") != -1)
            {
                _debug.PrintLine("OnHandleInput Command Error :: " + inputBuffer);
                inputBuffer = "";
                return null;
            }

            // If the echo of the last sent message appears, it is removed from where it stands.
            int index = inputBuffer.IndexOf(lastMsg);
            if (index != -1)
            {
                inputBuffer = inputBuffer.Remove(index, lastMsg.Length);
            }
            index = inputBuffer.IndexOf("\r\n\r\n");
            // A blank line in a buffer longer than 32 chars marks a status block. For a blank line
            // at index 40, Remove(0, 44) drops the header and its four terminator chars.
            if (index != -1 && inputBuffer.Length > 32)
            {
                inputBuffer = inputBuffer.Remove(0, index + 4);
                _parent.parseSystemStat(inputBuffer);
            }
            else
            {
                int count = 0;
                while (inputBuffer.IndexOf("\r\n") != -1)
                {
                    index = inputBuffer.IndexOf("\r\n");

                    string nextChunk = inputBuffer.Substring(0, index);

                    _parent.OnCompleteMessageReceived(nextChunk, lastSent.Tag);

                    inputBuffer = inputBuffer.Remove(0, index + 2);
                    count++;
                    // At most 10 lines are handled per call, and whatever follows is discarded.
                    if (count >= 10)
                    {
                        inputBuffer = "";
                        _debug.PrintLine("OnHandleInput :: While Excape running");
                        break;
                    }
                }
            }

            NetworkResponseReceived();
            // Returning "" with more false empties the base buffer, so a trailing partial line
            // such as "C" in "A\r\nB\r\nC" is dropped.
            return "";

        }
    }
}
