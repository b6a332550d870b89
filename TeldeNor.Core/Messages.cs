/*
 * Validates and serializes the data exchanged between peers. MonitorState encodes a display layout
 * as a big-endian packet: a 6-byte header (revision, selected id, count) followed by 6 bytes per
 * display. Decode reads that same layout back and returns null on any malformed packet instead of
 * throwing. SenderIdentity trims and checks name and device text.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TeldeNor.Core;

public sealed record RemoteMonitor(byte Id, int Width, int Height, bool Primary)
{
	public string Name => "Монитор " + Id;

	public string Details => Width + " × " + Height + (Primary ? " · Основной" : "");
}

public sealed record MonitorState(int Revision, byte Selected, IReadOnlyList<RemoteMonitor> Displays)
{
	public const int MaxDisplays = 32;
	/// <summary>
	/// With 32 displays this is 6 + 192 = 198 bytes.
	/// </summary>
	public const int MaxPacketSize = 6 + 6 * MaxDisplays;

	public byte[] Encode()
	{
		var state = new byte[6 + 6 * Displays.Count];
		BinaryPrimitives.WriteInt32BigEndian(state, Revision);
		state[4] = Selected;
		state[5] = (byte)Displays.Count;
		for (var i = 0; i < Displays.Count; i++)
		{
			var target = state.AsSpan(6 + 6 * i, 6);
			var monitor = Displays[i];
			target[0] = monitor.Id;
			target[1] = monitor.Primary ? (byte)1 : (byte)0;
			// The checked casts throw OverflowException for sizes outside 0–65535 rather than
			// silently truncating them.
			BinaryPrimitives.WriteUInt16BigEndian(target[2..], checked((ushort)monitor.Width));
			BinaryPrimitives.WriteUInt16BigEndian(target[4..], checked((ushort)monitor.Height));
		}

		return state;
	}

	public static MonitorState? Decode(ReadOnlySpan<byte> bytes)
	{
		// The count byte must be 1–32, and the length must match it exactly; for example, 2
		// displays need 18 bytes.
		if (bytes.Length < 12 || bytes.Length > MaxPacketSize ||
			bytes[5] is < 1 or > MaxDisplays || bytes.Length != 6 + 6 * bytes[5])
			return null;
		var revision = BinaryPrimitives.ReadInt32BigEndian(bytes);
		if (revision <= 0)
			return null;
		var displays = new RemoteMonitor[bytes[5]];
		var ids = new HashSet<byte>();
		for (var i = 0; i < displays.Length; i++)
		{
			var data = bytes.Slice(6 + 6 * i, 6);
			var width = BinaryPrimitives.ReadUInt16BigEndian(data[2..]);
			var height = BinaryPrimitives.ReadUInt16BigEndian(data[4..]);
			// The entry is rejected if its id is zero, its primary flag is not 0 or 1, either size
			// is zero, or its id repeats an earlier one.
			if (data[0] == 0 || data[1] is > 1 || width == 0 || height == 0 || !ids.Add(data[0]))
				return null;
			displays[i] = new(data[0], width, height, data[1] == 1);
		}

		// The selected byte must name one of the decoded display ids.
		return ids.Contains(bytes[4])
			? new(revision, bytes[4], Array.AsReadOnly(displays)) : null;
	}
}

public sealed record SenderIdentity(string Name, string Device)
{
	public const int FieldLimit = 38;
	public const int LabelLimit = 80;

	public string Label => Name.Length > 0
		? Device.Length > 0 ? Name + " · " + Device : Name
		: OptionalLabel(Device)!;

	public static string Field(string value)
	{
		var result = (value ?? "").Trim();
		// Empty input passes. Non-empty text must fit 38 characters and pass OptionalLabel.
		if (result.Length > FieldLimit || result.Length != 0 && OptionalLabel(result) is null)
			throw new FormatException($"Введите до {FieldLimit} символов без переносов строки.");
		return result;
	}

	public static string? OptionalLabel(string? value)
	{
		var result = value?.Trim();
		if (result is not { Length: > 0 and <= LabelLimit })
			return null;
		// Lone surrogates enumerate as the replacement rune and are therefore rejected.
		foreach (var rune in result.EnumerateRunes())
		{
			var category = Rune.GetUnicodeCategory(rune);
			if (rune == Rune.ReplacementChar || category is
				UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or
				UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.OtherNotAssigned)
				return null;
		}
		return result;
	}
}

public sealed record OfferedFile(Guid Id, string Name, long Length, bool Clipboard = false,
	bool ClipboardImage = false, bool Automatic = false);
