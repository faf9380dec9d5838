using System;

namespace Janus.MessageHandler
{
    delegate void MessageTimedOutDelegate(MessageItem msg);

    /// <summary>
    /// Position of a message within a tagged block. NONE is the default the MessageItem
    /// constructors use.
    /// </summary>
    enum BlockTagsType
    {
        /// <summary>Single block.</summary>
        SINGLE,
        /// <summary>Block Start.</summary>
        BLOCKSTART,
        /// <summary>Block End.</summary>
        BLOCKEND,
        /// <summary>In Block.</summary>
        INBLOCK,
        /// <summary>No block.</summary>
        NONE
    }
}
