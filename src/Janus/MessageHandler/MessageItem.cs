/*
 * Holds one message for the handler queue along with its send options. MessageHandler sends
 * Message.ToString() encoded, waits Timeout ms for an answer, resends while Retries last, and then
 * calls OnTimeout. Every constructor except the parameterless one chains into the private one,
 * which fills the defaults: no tag, block NONE, timeout -1, retries -1 and priority 0.
 */
using System;
using System.Collections.Generic;
using Janus.Debug;

namespace Janus.MessageHandler
{
    class MessageItem
    {
        private Printer _debug;
        public string DebugSystem
        {
            get { return _debug.Name; }
        }

        public object Message { get; set; }
        public string Tag { get; set; }
        /// <summary>
        /// A negative value makes Transmit use DEFAULT_TIMEOUT (5000 ms), while 0 arms the answer
        /// timer to fire at once.
        /// </summary>
        public int Timeout { get; set; }
        public bool InhibitTimer = false;
        /// <summary>
        /// Copied into the handler's retries-left count when the message is sent. A value of 2
        /// allows up to 3 sends, since each timeout resends while the count, before its decrement,
        /// is above 0. A value of -1 or 0 allows a single send.
        /// </summary>
        public int Retries = -1;
        public BlockTagsType TagBlock { get; set; }
        public Dictionary<string, Action<string>> ResponseExpectedWithFunction { get; set; }
        public int Priority { get; set; }
        /// <summary>
        /// Invoked with this item under the handler's lock once the last try gets no answer, before
        /// the next queued message goes out.
        /// </summary>
        public MessageTimedOutDelegate OnTimeout;
        /// <summary>
        /// Stays -1 until the item is queued, and getQueueAge reports 0 for an item in that state.
        /// </summary>
        private long _queueTimestamp =-1;

        public MessageItem()
        {
        }

        /// <summary>
        /// This constructor is the only place the printer is created.
        /// </summary>
        private MessageItem(object message, string tag, BlockTagsType tagBlock, int timeout, Dictionary<string, Action<string>> responseExpectedWithFunction, int retries, int priority)
        {
            _debug = Debug.Manager.CreatePrinter(this);
            Message = message;
            Tag = tag;
            TagBlock = tagBlock;
            ResponseExpectedWithFunction = responseExpectedWithFunction;
            Retries = retries;
            Priority = priority;
            Timeout = timeout;
        }

        /// <summary>
        /// Copies the fields listed, sharing the same dictionary instance. Priority resets to 0,
        /// and OnTimeout, InhibitTimer and the queue timestamp start at their defaults.
        /// </summary>
        public MessageItem(MessageItem messageItem)
            : this(messageItem.Message, messageItem.Tag, messageItem.TagBlock, messageItem.Timeout, messageItem.ResponseExpectedWithFunction, messageItem.Retries, 0)
        {
        }

        public MessageItem(object message)
            : this(message, null, BlockTagsType.NONE, -1, null, -1, 0)
        {
        }

        public MessageItem(object message, int timeout)
            : this(message, null, BlockTagsType.NONE, timeout, null, -1, 0)
        {
        }

        public MessageItem(object message, int timeout, int retries)
            : this(message, null, BlockTagsType.NONE, timeout, null, retries, 0)
        {
        }

        public MessageItem(object message, string tag)
            : this(message, tag, BlockTagsType.NONE, -1, null, -1, 0)
        {
        }

        public MessageItem(object message, string tag, int timeout)
            : this(message, tag, BlockTagsType.NONE, timeout, null, -1, 0)
        {
        }

        public MessageItem(object message, string tag, int timeout, int retries)
            : this(message, tag, BlockTagsType.NONE, timeout, null, retries, 0)
        {
        }

        public MessageItem(object message, string tag, BlockTagsType Position, int timeout)
            : this(message, tag, Position, timeout, null, -1, 0)
        {
        }

        public MessageItem(object message, string tag, BlockTagsType Position, int timeout, int retries)
            : this(message, tag, Position, timeout, null, retries, 0)
        {
        }

        public MessageItem(object message, string tag, BlockTagsType Position, int timeout, int retries, int priority)
            : this(message, tag, Position, timeout, null, retries, priority)
        {
        }

        public MessageItem(object message, string tag, BlockTagsType Position, int timeout, Dictionary<string, Action<string>> responseExpectedWithFunction)
            : this(message, tag, Position, timeout, responseExpectedWithFunction, -1, 0)
        {
        }

        public MessageItem(object message, Dictionary<string, Action<string>> responseExpectedWithFunction)
            : this(message, null, BlockTagsType.NONE, -1, responseExpectedWithFunction, -1, 0)
        {
        }

        /// <summary>
        /// AddMessage calls this each time the item is queued. An item put back at the head of the
        /// queue after a disconnect keeps its earlier timestamp, because it is reinserted directly.
        /// </summary>
        public void markAsQueued()
        {
            _queueTimestamp=System.DateTime.Now.Ticks;
        }

        public long getQueueAge()
        {
            if(_queueTimestamp < 0) return 0;
            // Whole seconds: for example, 25,000,000 ticks gives 2.
            return (System.DateTime.Now.Ticks - _queueTimestamp)/TimeSpan.TicksPerSecond;
        }
    }
}
