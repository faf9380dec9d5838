using System.Diagnostics;
using Janus;

namespace Janus.Debug
{
    //------------------------------------------------------------------------------------------------------------------
    ///<summary>
    ///Contains printer specific data
    ///</summary>
    ///----------------------------------------------------------------------------------------------------------------
    internal class PrinterData
    {
        /// <summary>
        /// The count starts at one because the creator holds the first reference.
        /// </summary>
        uint _refs;
        bool _enabled;

        public PrinterData(bool enable)
        {
            _refs = 1;
            _enabled = enable;
        }
        /// <summary>
        /// Increments the reference count for this printer object
        /// </summary>
        public void AddRef()
        {
            _refs++;
        }
        //Decrements the reference count and returns true if the object should be deleted
        public bool RemoveRef()
        {
            // Returns true only on the call that brings the count to zero, which is when the
            // caller should discard the printer.
            return (--_refs == 0);
        }
        public void SetEnabled(bool enable)
        {
            _enabled = enable;
        }
        public bool IsEnabled()
        {
            return _enabled;
        }
    }

} //namespace Janus.Debug
