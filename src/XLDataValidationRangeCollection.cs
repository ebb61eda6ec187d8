using System.Linq;
using System.Text;
using System.Collections.ObjectModel;

namespace C1.Excel
{
    /// <summary>
	/// Represents the collection of the <see cref="XLRange"/> objects.
	/// </summary>
    public class XLDataValidationRangeCollection : Collection<XLRange>
    {
        XLDataValidation _dataValidation;
        private bool _toughRecalc;

        internal XLDataValidationRangeCollection(XLDataValidation dataValidation)
        {
            // The owner is fixed here and never checked for null.
            DataValidation = dataValidation;
        }

        /// <summary>
        /// Gets or sets a <see cref="XLDataValidation"/> object held this collection.
        /// </summary>
        public XLDataValidation DataValidation
        {
            get { return _dataValidation; }
            // Only the constructor assigns the owner.
            private set { _dataValidation = value; }
        }
        
        /// <summary>
        /// Gets or sets a value indicating whether values of the cells should be evaluated immediately after change of the <see cref="XLDataValidationRangeCollection"/> object.
        /// </summary>
        public bool ToughRecalc
        {
            
            get 
            { 
                return _toughRecalc; 
            }
            set 
            { 
                _toughRecalc = value; 
            }
        }

        /// <summary>
        /// Returns a string that represents the current <see cref="XLDataValidationRangeCollection"/> object.
        /// </summary>
        /// <returns>A string that represents the current <see cref="XLDataValidationRangeCollection"/> object.</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (XLRange range in this)
            {
                // The separator goes only between entries, so the result has no leading or
                // trailing space and an empty collection yields an empty string. A range whose
                // text is empty still counts, so the next range follows it with no space.
                if (sb.Length > 0)
                {
                    sb.Append(' ');
                }
                sb.Append(range);
            }
            return sb.ToString();
        }
    }
}
