using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace C1.Excel
{
    /// <summary>
    /// Describes a range to apply the XLConditionalFormatting to.
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Just in case of future neccessity, the 'internal' should be replaced with 'public'")]
    public class XLConditionalFormattingRangeCollection : Collection<XLRange>
    {
        XLConditionalFormatting _conditionalFormatting;
        private bool _toughRecalc;

        /// <summary>
        /// Internal, so only library code can create the collection; the owner is set once here and
        /// the private setter keeps it from changing afterwards.
        /// </summary>
        internal XLConditionalFormattingRangeCollection(XLConditionalFormatting cf)
        {
            ConditionalFormatting = cf;
        }

        /// <summary>
        /// Gets a <see cref="XLConditionalFormatting"/> object that owns the collection.
        /// </summary>
        public XLConditionalFormatting ConditionalFormatting
        {
            get { return _conditionalFormatting; }
            private set { _conditionalFormatting = value; }
        }

        /// <summary>
        /// Indicates that a condformat should be recalculated if any changes apply to this sheet.
        /// </summary>
        public bool ToughRecalc
        {
            get { return _toughRecalc; }
            set { _toughRecalc = value; }
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (XLRange range in this)
            {
                // A space goes only between ranges, never before the first or after the last, so
                // an empty collection yields an empty string.
                if (sb.Length > 0)
                    sb.Append(' ');
                sb.Append(range);
            }
            return sb.ToString();
        }
    }
}
