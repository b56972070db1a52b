/*
 * Event argument classes that carry a page index and type, an IProgress, or a single string, bool
 * or int value.
 */
using System;

namespace SOLDEVO.Briefcase.Setup.Wizard.Types
{
    public class GetPageTypeArgs : EventArgs
    {
        /// <summary>
        /// The constructor fixes the index while PageType stays writable, so a receiver of the
        /// event can fill in the type for that index.
        /// </summary>
        public int PageIndex { get; private set; }

        public Type PageType { get; set; }

        public GetPageTypeArgs(int index)
        {
            PageIndex = index;
        }
    }

    public class ProgressArgs : EventArgs
    {
        public IProgress Progress { get; private set; }

        public ProgressArgs(IProgress progress)
        {
            Progress = progress;
        }
    }

    public class StringEventArgs : EventArgs
    {
        public string Value { get; set; }

        public StringEventArgs()
            : base()
        {}
    }

    public class BoolEventArgs : EventArgs
    {
        public bool Value { get; set; }

        public BoolEventArgs()
            : base()
        {}
    }

    public class IntEventArgs : EventArgs
    {
        public int Value { get; set; }

        public IntEventArgs()
            : base()
        {}
    }

}
