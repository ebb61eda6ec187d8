/*
 * Holds the rules of one conditional format, with the owning XLConditionalFormatting fixed when
 * the collection is built. CopyFor produces a new collection tied to another owner.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

namespace C1.Excel
{
	/// <summary>
	/// Indicates formatting for a range, based on specific conditions.
	/// </summary>
	[SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Just in case of future neccessity, the 'internal' should be replaced with 'public'")]
	public class XLConditionalFormattingRuleCollection : Collection<XLConditionalFormattingRule>
	{
		XLConditionalFormatting _conditionalFormatting;

		internal XLConditionalFormattingRuleCollection(XLConditionalFormatting conditionalFormatting) 
		{
			ConditionalFormatting = conditionalFormatting;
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
		/// Each rule is copied with Clone, which is shallow, so the copies still share their Font,
		/// Border, Pattern and Parameter objects with the source rules.
		/// </summary>
		internal XLConditionalFormattingRuleCollection CopyFor(XLConditionalFormatting conditionalFormatting)
		{
			var rules = new XLConditionalFormattingRuleCollection(conditionalFormatting);
			foreach (XLConditionalFormattingRule rule in this)
			{
				rules.Add(rule.Clone());
			}
			return rules;
		}
	}
}
