using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SI.Bindable;
using static SI.Bindable.Bindings;
using SI.Core;
using FM27Plugins;
using UnityEngine;

namespace FMKCBridge;

/// <summary>
/// Reads a club's id, name and kits by binding to the game's data nodes for it. Each node
/// pushes its value as soon as it holds one.
/// </summary>
sealed class ClubReader
{
	// The kit types and colour fields bound on the club's main team.
	private static readonly string[] KitTypes = { "home", "away", "third" };
	private static readonly string[] ColourFields =
		{ "BackgroundColour", "ForegroundColour", "OutlineColour" };

	// Seconds after which a read is given up.
	private const float Limit = 5f;

	// Lets a burst of requests in the same frame each get nodes of their own.
	private static int _generation;

	/// <summary>
	/// Each callback is kept with its key because Unbind needs the same delegate.
	/// </summary>
	private readonly List<(Key key, ValueChangedCallback callback)> _binds =
		new List<(Key, ValueChangedCallback)>();
	private readonly List<Key> _nodes = new List<Key>();
	private readonly float _start;
	private BindingSubsystem _data;

	// The kit types seen, and the background, foreground and outline per kit type.
	private readonly HashSet<string> _kits = new HashSet<string>();
	private readonly Dictionary<string, KitColours> _colours =
		new Dictionary<string, KitColours>();
	private bool _done;

	public string Id { get; private set; }
	public string Name { get; private set; }

	/// <summary>
	/// The kit types the club has, or null when none were read.
	/// </summary>
	public string[] Kits
	{
		get
		{
			// Colours imply the kit exists, and the result always follows the home, away, third
			// order.
			if (_colours.Count > 0)
			{
				return KitTypes.Where(_colours.ContainsKey).ToArray();
			}
			// Without colours, fall back to the kits that were seen.
			return _kits.Count > 0 ? KitTypes.Where(_kits.Contains).ToArray() : null;
		}
	}

	/// <summary>The colours of each kit, or null when none were read.</summary>
	public Dictionary<string, KitColours> Colours => _colours.Count > 0 ? _colours : null;
	private int _colourCount;

	public ClubReader(TypedValue club)
	{
		_start = UnityEngine.Time.unscaledTime;
		try
		{
			_data = GameSubsystems.Get<BindingSubsystem>();
			if (_data is null)
			{
				_done = true;
				return;
			}
			// A fresh path per reader keeps readers that start in the same frame from sharing or
			// removing each other's nodes.
			string path = $"FMKCBridge.Club{++_generation}";
			_nodes.Add(new Key(NativeBindings.Set(_data, path, TypedValue.CreateCopyFrom(club))));
			// The value may sit on the node itself or under Club, so both are bound. The first
			// usable value wins.
			foreach (string field in new[] { "UniqueId", "Club.UniqueId" })
			{
				Bind($"{path}.{field}", value => OnId(value));
			}
			foreach (string field in new[] { "Name", "Club.Name" })
			{
				Bind($"{path}.{field}", value => OnName(value));
			}
			foreach (var type in KitTypes)
			{
				string capital = char.ToUpperInvariant(type[0]) + type[1..];
				foreach (string root in new[] { "MainTeam.", "Club.MainTeam." })
				{
					Bind($"{path}.{root}Kit{capital}", value => OnKit(type, value));
					foreach (var field in ColourFields)
					{
						Bind($"{path}.{root}Kit{capital}.{field}", value => OnColour(type, field, value));
					}
					Bind($"{path}.{root}Kit{capital}.KitShirtStyle", value => OnStyle(type, value));
				}
			}
		}
		catch (Exception ex)
		{
			PluginLog.Warn("reading the club: " + ex.Message);
			// Unbinds anything already bound before the failure, and marks the read as over.
			Cleanup();
		}
	}

	/// <summary>
	/// True once the request is over: the id, name and all colours have arrived, the id has
	/// arrived and a short wait has passed, or the limit has passed.
	/// </summary>
	public bool Poll()
	{
		if (_done)
		{
			return true;
		}
		float elapsed = UnityEngine.Time.unscaledTime - _start;
		// Complete means three colours for each of the three kits, nine in all.
		bool complete = _colourCount >= KitTypes.Length * ColourFields.Length;
		// Once the id is known, a missing name or missing colours stop the read only after 1.5
		// seconds.
		if ((Id is not null && ((Name is not null && complete) || elapsed > 1.5f)) || elapsed > Limit)
		{
			Cleanup();
		}
		return _done;
	}

	private void OnId(TypedValue value)
	{
		var id = ReadId(value);
		if (id is not null && Id is null)
		{
			Id = id.Value.ToString();
		}
	}

	private void OnKit(string type, TypedValue value)
	{
		if (value is not null && !value.IsNull)
		{
			_kits.Add(type);
		}
	}

	private void OnStyle(string type, TypedValue value)
	{
		if (value is null || value.IsNull || !int.TryParse(value.AsString(), out int style))
		{
			return;
		}
		if (!_colours.TryGetValue(type, out var kit))
		{
			_colours[type] = kit = new KitColours();
		}
		kit.Style = style;
	}

	private void OnColour(string type, string field, TypedValue value)
	{
		string hex = value is null || value.IsNull ? null : Hex(value.AsString());
		if (hex is null)
		{
			return;
		}
		if (!_colours.TryGetValue(type, out var kit))
		{
			_colours[type] = kit = new KitColours();
		}
		string slot = field switch
		{
			"BackgroundColour" => kit.Background,
			"ForegroundColour" => kit.Foreground,
			_ => kit.Outline,
		};
		// Counts a slot only the first time it is filled, so repeated pushes for one field do not
		// reach the total early.
		if (slot is null)
		{
			_colourCount++;
		}
		switch (field)
		{
			case "BackgroundColour":
				kit.Background = hex;
				break;
			case "ForegroundColour":
				kit.Foreground = hex;
				break;
			default:
				kit.Outline = hex;
				break;
		}
	}

	private static string Hex(string text)
	{
		var m = Regex.Match(text ?? "", @"RGBA\((\d+), (\d+), (\d+)");
		// Alpha is ignored. "RGBA(255, 0, 16, 1)" becomes "#FF0010". Anything that does not match
		// gives null, and the value is skipped.
		return m.Success ? $"#{string.Concat(new[] { 1, 2, 3 }.Select(i => int.Parse(m.Groups[i].Value).ToString("X2")))}"
			: null;
	}

	private void OnName(TypedValue value)
	{
		string name = value is null || value.IsNull ? null : CleanName(value.AsString());
		if (!string.IsNullOrEmpty(name) && Name is null)
		{
			Name = name;
		}
	}

	// Values that arrive after the read is over are ignored.
	private void Bind(string path, Action<TypedValue> received)
	{
		ValueChangedCallback callback = new Action<Key, TypedValue>((_, value) =>
		{
			try
			{
				// A push that arrives after cleanup, or during it, is dropped.
				if (!_done)
				{
					received(value);
				}
			}
			catch
			{
			}
		});
		_binds.Add((new Key(NativeBindings.Bind(_data, path, callback)), callback));
	}

	private void Cleanup()
	{
		if (_done)
		{
			return;
		}
		// Set first, so a second call returns at once and late callbacks see the read as over.
		_done = true;
		if (_data is null)
		{
			return;
		}
		foreach (var (key, callback) in _binds)
		{
			try
			{
				var k = key;
				_data.Unbind(ref k, callback);
			}
			catch
			{
			}
		}
		foreach (var node in _nodes)
		{
			try
			{
				var n = node;
				_data.Remove(ref n);
			}
			catch
			{
			}
		}
		_binds.Clear();
		_nodes.Clear();
	}

	private static long? ReadId(TypedValue value)
	{
		if (value is null || value.IsNull)
		{
			return null;
		}
		string text = value.AsString() ?? "";
		string digits = new string(text.Where(char.IsDigit).ToArray());
		// Digit-group separators are allowed and removed: "1,234" gives 1234. Any other character,
		// or an id of zero, gives null.
		bool clean = digits.Length > 0 && !text.Any(c =>
			!char.IsDigit(c) && c != '.' && c != ',' && c != ' ' && c != '\u00A0');
		return clean && long.TryParse(digits, out long id) && id > 0 ? id : null;
	}

	private static string CleanName(string text)
	{
		if (string.IsNullOrWhiteSpace(text))
		{
			return null;
		}
		// Strip any markup, split at invisible characters, and keep the last piece that
		// is not a long encoded token.
		text = Regex.Replace(text, "<[^>]+>", "");
		var parts = new List<string>();
		var word = new System.Text.StringBuilder();
		foreach (char c in text)
		{
			if (IsSeparator(c))
			{
				parts.Add(word.ToString());
				word.Clear();
			}
			else
			{
				word.Append(c);
			}
		}
		parts.Add(word.ToString());
		var visible = parts.Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
		if (visible.Count == 0)
		{
			return null;
		}
		// Prefers the last piece that is not a long run of token characters, and falls back to the
		// last piece. A long single piece without spaces counts as a token.
		return visible.LastOrDefault(w => w.Length < 24 || w.Contains(' ') ||
			!Regex.IsMatch(w, "^[A-Za-z0-9+/=_-]+$")) ?? visible[^1];
	}

	// Control, format, private-use and unassigned characters, and the replacement characters.
	private static bool IsSeparator(char c)
	{
		var category = char.GetUnicodeCategory(c);
		return category is UnicodeCategory.Control or UnicodeCategory.Format
			or UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned ||
			c == '\uFFFD' || c == '\uFFFC';
	}
}
