/*
 * Checks the text of a track's level file and situation file for values that fixed-size field
 * reads would truncate or misparse, and returns each problem as a NameLimitIssue tagged with the
 * pod path and field name. Both inspectors first pass the raw bytes through TextMode. InspectLvl
 * pairs whitespace-separated tokens with a fixed field order. InspectSit walks the situation file
 * line by line, recognising section headers and label lines and running its local Value check on
 * the value lines after them. NextNonBlank, IsStarRow and TryBackdrop locate those value lines.
 */
namespace CPod.Formats.Tracks;

/// <summary>
/// Text token limits for a track. Fields are read until whitespace into fixed
/// buffers, so an overlong field truncates and whitespace inside a field
/// shifts every field after it.
/// </summary>
public static class TrackNameTokens
{
	/// <summary>
	/// Length cap for a level-file token and for the header file-name lines of a situation file, so
	/// a 40-character value is reported.
	/// </summary>
	public const int LevelField = 39;
	/// <summary>
	/// Length cap for box, truck, top-crush, sound, backdrop and stadium model names.
	/// </summary>
	public const int ModelField = 63;
	/// <summary>
	/// Length cap for the trackName and trackLocale lines; the odd header label lines are flagged
	/// only above one more than this.
	/// </summary>
	public const int LineRead = 78;
	/// <summary>
	/// Stricter caps checked only when InspectSit runs with retail set: RetailBackdrop for backdrop
	/// entries and RetailModel for the other model and sound names.
	/// </summary>
	public const int RetailModel = 15;
	public const int RetailBackdrop = 19;
	/// <summary>
	/// Given as the limit of a stadium model that contains whitespace when the record uses the '!'
	/// six-field form.
	/// </summary>
	public const int NoShift = -1;

	/// <summary>
	/// Decodes as Latin-1 up to the first 0x1A byte, or the whole array if there is none, so text
	/// after a Ctrl-Z is ignored; CRLF becomes LF and lone CRs stay.
	/// </summary>
	static string TextMode(byte[] bytes)
	{
		var ctrlz = Array.IndexOf(bytes, (byte)0x1A);
		return System.Text.Encoding.Latin1.GetString(bytes, 0, ctrlz < 0 ? bytes.Length : ctrlz)
			.Replace("\r\n", "\n");
	}

	static readonly string[] LvlFields =
	{
		// in the order the level file lists them
		"descr", "dnoise", "dcolor", "dpal", "texture", "groundMove",
		"powerUp", "textureAnim", "tunnelList", "snoise", "spal",
		"enemy", "nav", "BGM", "fogTable", "lightTable",
	};
	/// <summary>
	/// A value for one of these fields that has no dot gets a TrackFieldNoDot issue with zero
	/// length and limit.
	/// </summary>
	static readonly HashSet<string> NeedsDot = new() { "dnoise", "dpal", "BGM" };

	public static List<Naming.NameLimitIssue> InspectLvl(string podPath, byte[] bytes)
	{
		var issues = new List<Naming.NameLimitIssue>();
		var tokens = TextMode(bytes).Split(
			new[] { ' ', '\t', '\n', '\r', '\f', '\v' }, StringSplitOptions.RemoveEmptyEntries);

		// Token 0 is skipped, so field i reads token i + 1, and a short file just checks fewer
		// fields; since empty entries are dropped, a missing value shifts every later token onto
		// the wrong field name.
		for (var i = 0; i < LvlFields.Length && i + 1 < tokens.Length; ++i)
		{
			var field = LvlFields[i];
			var value = tokens[i + 1];
			if (value.Length > LevelField)
			{
				issues.Add(new(podPath, value, Naming.NameRole.TrackFieldTooLong, value.Length, LevelField, field));
			}
			if (NeedsDot.Contains(field) && !value.Contains('.'))
			{
				// these fields name a file with its extension
				issues.Add(new(podPath, value, Naming.NameRole.TrackFieldNoDot, 0, 0, field));
			}
		}
		return issues;
	}

	public static List<Naming.NameLimitIssue> InspectSit(string podPath, byte[] bytes, bool retail = false)
	{
		var lines = TextMode(bytes).Split('\n');
		var issues = new List<Naming.NameLimitIssue>();

		string LineAt(int i) => i < lines.Length ? lines[i] : "";
		// Reports at most one of empty, inner whitespace or over limit, in that order; the retail
		// cap is checked only after the general one passes, and a retailLimit of 0 turns it off,
		// so a 20-character model passes 63 but fails 15.
		void Value(int line, string field, int limit, int retailLimit = 0)
		{
			if (line >= lines.Length) { return; }
			// only whitespace *inside* the field shifts the parse
			var value = lines[line].Trim(' ', '\t');
			if (value.Length == 0)
			{
				issues.Add(new(podPath, "", Naming.NameRole.TrackFieldEmpty, 0, 0, field));
				return;
			}
			if (value.IndexOfAny(new[] { ' ', '\t' }) >= 0)
			{
				issues.Add(new(podPath, value, Naming.NameRole.TrackFieldSpace, value.Length, limit, field));
				return;
			}
			if (value.Length > limit)
			{
				issues.Add(new(podPath, value, Naming.NameRole.TrackFieldTooLong, value.Length, limit, field));
				return;
			}
			if (retail && retailLimit > 0 && value.Length > retailLimit)
			{
				issues.Add(new(podPath, value, Naming.NameRole.RetailFieldTooLong, value.Length, retailLimit, field));
			}
		}

		// the header labels are read positionally, so an overlong line makes
		// every later line start inside another line's text
		if (LineAt(1).StartsWith('!'))
		{
			void Slot(int line)
			{
				if (line >= lines.Length) { return; }
				// Flags a label line of 80 characters or more; the issue carries the 1-based line
				// number as its value and no field name.
				if (lines[line].Length > TrackNameTokens.LineRead + 1)
				{
					issues.Add(new(
						podPath,
						(line + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
						Naming.NameRole.TrackLabelTooLong,
						lines[line].Length, TrackNameTokens.LineRead, null));
				}
			}
			foreach (var slot in new[] { 1, 3, 5, 7, 9, 11, 13, 15, 17 }) { Slot(slot); }
			foreach (var (line, field) in new[] { (2, "trackName"), (4, "trackLocale") })
			{
				if (LineAt(line).Length > TrackNameTokens.LineRead)
				{
					issues.Add(new(podPath, LineAt(line), Naming.NameRole.TrackFieldTooLong,
						LineAt(line).Length, TrackNameTokens.LineRead, field));
				}
			}

			Value(8, "trackLogo", TrackNameTokens.LevelField);
			Value(10, "trackMap", TrackNameTokens.LevelField);
			Value(12, "trackFlyBy", TrackNameTokens.LevelField);
			Value(14, "trackAnnouncer", TrackNameTokens.LevelField);
			Value(16, "trackDescr", TrackNameTokens.LevelField);
		}

		var inBoxes = false;
		var vehicles = 0;

		for (var i = 0; i < lines.Length; ++i)
		{
			var line = lines[i];
			// *** Your Truck *** takes one vehicle record and needs no count line
			if (line.StartsWith("*** Your Truck", StringComparison.Ordinal)) { vehicles = 1; }
			// "*** Vehicles ***" is followed by a count, then one record per
			// vehicle, each preceded by a row of stars
			else if (line == "*** Vehicles ***")
			{
				// A count that does not parse leaves vehicles at 0, so no truck records are
				// checked.
				vehicles = int.TryParse(LineAt(NextNonBlank(lines, i)).Trim(), out var n) ? n : 0;
			}
			else if (vehicles > 0 && IsStarRow(line))
			{
				// Each star row uses up one pending record; the line after it is a label, so the
				// checked value is the next non-blank line after that label, unless the label is
				// body.
				--vehicles;
				if (LineAt(i + 1) != "body")
				{
					Value(NextNonBlank(lines, i + 1), "truckFile", TrackNameTokens.ModelField, TrackNameTokens.RetailModel);
				}
			}

			if (line == "*** Stadium ***")
			{
				InspectStadium(i + 1);
			}
			// Any three-star header sets or clears the boxes section; this runs after the stadium
			// test, so the stadium header also clears it.
			if (line.StartsWith("*** ", StringComparison.Ordinal))
			{
				inBoxes = line.StartsWith("*** Boxes ***", StringComparison.Ordinal);
			}

			if (line == "model")
			{
				Value(NextNonBlank(lines, i), "box model", TrackNameTokens.ModelField, TrackNameTokens.RetailModel);
			}
			else if (line == "modelName")
			{
				var n = NextNonBlank(lines, i);
				Value(n, "top-crush model", TrackNameTokens.ModelField, TrackNameTokens.RetailModel);
				Value(NextNonBlank(lines, n + 1), "top-crush cab model", TrackNameTokens.ModelField, TrackNameTokens.RetailModel);
			}
			else if (inBoxes && line.StartsWith('@'))
			{
				// An '@' line inside the boxes section is followed by two sound names, each on the
				// next non-blank line.
				var n = NextNonBlank(lines, i);
				Value(n, "box sound", TrackNameTokens.ModelField, TrackNameTokens.RetailModel);
				Value(NextNonBlank(lines, n), "box loop sound", TrackNameTokens.ModelField, TrackNameTokens.RetailModel);
			}
			else if (line == "*** Backdrop ***")
			{
				if (TryBackdrop(lines, i, out var first, out var count))
				{
					// Walks count entries from four lines below the header, stepping to the next
					// non-blank line each time and stopping at the end of the file.
					for (var j = 0; j < count && first < lines.Length; ++j, first = NextNonBlank(lines, first))
					{
						Value(first, "backdrop", TrackNameTokens.ModelField, TrackNameTokens.RetailBackdrop);
					}
				}
			}
		}

		return issues;

		void InspectStadium(int label)
		{
			// a leading '!' line means the record carries extra fields and the
			// model name is the last of six
			var shifted = LineAt(label).StartsWith('!');
			// With '!' the record is on the very next line and split into at most six comma
			// fields; otherwise the next non-blank line is split into at most two, so further
			// commas stay in the model name.
			var fields = LineAt(shifted ? label + 1 : NextNonBlank(lines, label))
				.Trim(' ', '\t').Split(',', shifted ? 6 : 2);
			if (fields.Length < (shifted ? 6 : 2)) { return; }
			var name = fields[^1];
			// For 'x,my truck' the name is 'my truck', which is reported whole for its whitespace
			// and then gets no length check.
			var space = name.IndexOfAny(new[] { ' ', '\t' });
			var value = space < 0 ? name : name[..space];
			if (space >= 0)
			{
				issues.Add(new(
					podPath, name, Naming.NameRole.TrackFieldSpace, name.Length,
					shifted ? TrackNameTokens.NoShift : TrackNameTokens.ModelField, "stadium model"));
				return;
			}
			if (value.Length > TrackNameTokens.ModelField)
			{
				issues.Add(new(podPath, value, Naming.NameRole.TrackFieldTooLong, value.Length, TrackNameTokens.ModelField, "stadium model"));
			}
		}
	}

	/// <summary>
	/// Three or more characters, all '*'; headers with text in them do not match.
	/// </summary>
	static bool IsStarRow(string line) => line.Length >= 3 && line.All(c => c == '*');

	static int NextNonBlank(string[] lines, int after)
	{
		var i = after + 1;
		// Returns lines.Length when only blank lines follow; Value then skips it and LineAt reads it
		// as "".
		while (i < lines.Length && lines[i].Trim(' ', '\t').Length == 0) { ++i; }
		return i;
	}

	static bool TryBackdrop(string[] lines, int header, out int start, out int count)
	{
		// start is set even when false is returned; the count is the second comma field of the
		// line two below the header, so 'a, 3' gives 3, and a zero or unparsable count returns
		// false.
		start = header + 4;
		count = 0;
		if (header + 2 >= lines.Length) { return false; }
		var head = lines[header + 2].Split(',');
		return head.Length >= 2 && int.TryParse(head[1].Trim(), out count) && count > 0;
	}
}
