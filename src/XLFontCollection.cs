/*
 * Keeps the workbook's fonts in order, together with a dictionary from each font's Key to its
 * index. IndexOfKey uses the dictionary to find a matching font without scanning and returns -1
 * when none matches. Every insert, replace, remove and clear updates the dictionary so the indexes
 * stay in step with the list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using C1.Excel;

internal class XLFontCollection : Collection<XLFont>
{
	private Dictionary<string, int> _fontDictionary;

	internal XLFontCollection()
		: base()
	{
		_fontDictionary = new Dictionary<string, int>();
	}
	public int IndexOfKey(string str)
	{
		if (_fontDictionary.ContainsKey(str))
		{
			return _fontDictionary[str];
		}
		return -1;
	}

	protected override void InsertItem(int index, XLFont item)
	{
		string key = item.Key;
		base.InsertItem(index, item);
		// Indexes at or after the insertion point move up by one. A key that is already present
		// keeps its entry, so the item mapped earlier is still the one found.
		foreach (string k in new List<string>(_fontDictionary.Keys))
		{
			if (_fontDictionary[k] >= index)
				_fontDictionary[k]++;
		}
		if (!_fontDictionary.ContainsKey(key))
		{
			_fontDictionary.Add(key, index);
		}
	}
	protected override void SetItem(int index, XLFont item)
	{
		string key = Items[index].Key;
		if (_fontDictionary.ContainsKey(key))
		{
			_fontDictionary.Remove(key);
		}
		base.SetItem(index, item);
		if (!_fontDictionary.ContainsKey(item.Key))
		{
			_fontDictionary.Add(item.Key, index);
		}
	}
	protected override void RemoveItem(int index)
	{
		string key = Items[index].Key;
		base.RemoveItem(index);
		if (_fontDictionary.ContainsKey(key))
		{
			_fontDictionary.Remove(key);
		}
		foreach (string k in new List<string>(_fontDictionary.Keys))
		{
			if (_fontDictionary[k] > index)
				_fontDictionary[k]--;
		}
	}
	protected override void ClearItems()
	{
		base.ClearItems();
		_fontDictionary.Clear();
	}
}
