/*
 * Maps integer method ids to ProfiledMethodInfo, keeping up to four entries in fields and
 * switching to a Dictionary once a fifth distinct id arrives or a capacity above four is
 * requested. Once _overflow exists, every read and write goes through it and the inline fields are
 * ignored. Clear empties the dictionary but keeps it, so the index stays in dictionary mode
 * afterwards.
 */
using System.Collections.Generic;

namespace Mindscape.Elrolix.APM.Messages.Binary;

/// <summary>
/// Allocation-efficient method identifier index for the common low-cardinality trace shape.
/// The first four methods live inline in the trace; additional methods fall back to Dictionary.
/// </summary>
internal sealed class MethodInfoIndex
{
	private const int InlineCapacity = 4;

	private int _firstId;
	private int _secondId;
	private int _thirdId;
	private int _fourthId;
	private ProfiledMethodInfo _first;
	private ProfiledMethodInfo _second;
	private ProfiledMethodInfo _third;
	private ProfiledMethodInfo _fourth;
	/// <summary>
	/// Number of inline slots in use, filled in order; it stops counting once the entries move to
	/// the dictionary.
	/// </summary>
	private int _count;
	/// <summary>
	/// Null while in inline mode; once created it holds all entries.
	/// </summary>
	private Dictionary<int, ProfiledMethodInfo> _overflow;

	public ProfiledMethodInfo this[int id]
	{
		set
		{
			if (_overflow != null)
			{
				_overflow[id] = value;
				return;
			}

			// TryAdd returns false only when the id is already inline, so the stored value is
			// replaced in place; a new fifth id goes through TryAdd's move to the dictionary.
			if (!TryAdd(id, value))
				ReplaceInline(id, value);
		}
	}

	public bool TryAdd(int id, ProfiledMethodInfo method)
	{
		if (_overflow != null)
			return _overflow.TryAdd(id, method);

		// Duplicate ids are rejected, as Dictionary.TryAdd does.
		if (TryGetInline(id, out _))
			return false;

		switch (_count)
		{
			case 0:
				_firstId = id;
				_first = method;
				break;
			case 1:
				_secondId = id;
				_second = method;
				break;
			case 2:
				_thirdId = id;
				_third = method;
				break;
			case 3:
				_fourthId = id;
				_fourth = method;
				break;
			default:
				// On a fifth distinct id the four inline entries are copied into a dictionary
				// sized for five before the new one is added.
				MoveInlineEntriesToDictionary(InlineCapacity + 1);
				return _overflow.TryAdd(id, method);
		}

		_count++;
		return true;
	}

	public bool TryGetValue(int id, out ProfiledMethodInfo method)
	{
		if (_overflow == null)
			return TryGetInline(id, out method);

		return _overflow.TryGetValue(id, out method);
	}

	public void EnsureCapacity(int capacity)
	{
		// Requesting, say, capacity 10 with two inline entries moves them into a dictionary sized
		// for 10 straight away.
		if (capacity > InlineCapacity && _overflow == null)
		{
			MoveInlineEntriesToDictionary(capacity);
			return;
		}

		_overflow?.EnsureCapacity(capacity);
	}

	public void Clear()
	{
		_overflow?.Clear();
		_firstId = 0;
		_secondId = 0;
		_thirdId = 0;
		_fourthId = 0;
		_first = null;
		_second = null;
		_third = null;
		_fourth = null;
		_count = 0;
	}

	private bool TryGetInline(int id, out ProfiledMethodInfo method)
	{
		// The count checks stop an empty slot, whose id defaults to 0, from matching a lookup for
		// id 0.
		if (_count > 0 && _firstId == id)
		{
			method = _first;
			return true;
		}

		if (_count > 1 && _secondId == id)
		{
			method = _second;
			return true;
		}

		if (_count > 2 && _thirdId == id)
		{
			method = _third;
			return true;
		}

		if (_count > 3 && _fourthId == id)
		{
			method = _fourth;
			return true;
		}

		method = null;
		return false;
	}

	private void ReplaceInline(int id, ProfiledMethodInfo method)
	{
		// Only reached after TryGetInline matched the id, so the first slot with that id is the
		// one updated.
		if (_firstId == id)
			_first = method;
		else if (_secondId == id)
			_second = method;
		else if (_thirdId == id)
			_third = method;
		else if (_fourthId == id)
			_fourth = method;
	}

	private void MoveInlineEntriesToDictionary(int capacity)
	{
		_overflow = new Dictionary<int, ProfiledMethodInfo>(capacity);

		if (_count > 0)
			_overflow.Add(_firstId, _first);
		if (_count > 1)
			_overflow.Add(_secondId, _second);
		if (_count > 2)
			_overflow.Add(_thirdId, _third);
		if (_count > 3)
			_overflow.Add(_fourthId, _fourth);
	}
}
