/*
 * Carries a completion percentage for progress events, which is set through the internal
 * constructor and read-only outside.
 */
namespace C1.Excel
{
    using System;

    public class XLProgressEventArgs : EventArgs
    {
        private float _percent;
        internal XLProgressEventArgs(float percent)
        {
            Percent = percent;
        }

        public float Percent
        {
            get { return _percent; }
            private set { _percent = value; }
        }
    }
}
