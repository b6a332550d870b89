/*
 * Keeps up to 24 remembered devices in a JSON index inside the given directory, with cover images
 * per device and logo images per company stored as files beside it. The list is read once when the
 * object is built, and each change writes the index again through Write, which stages the bytes in
 * a temporary file and then moves that file over the target. Remember moves the most recently
 * connected device to the front and drops the oldest one. MergeCloud folds cloud cards into the
 * local entries, keeping the newer name and the later connection time.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TeldeNor.Core;

public sealed class DeviceHistory(string directory)
{
    private readonly string root = directory;
    private readonly string index = Path.Combine(directory, "computers.json");
    /// <summary>
    /// The loader gets the path again because a field initializer cannot read another instance
    /// field such as index.
    /// </summary>
    private readonly List<SavedDevice> entries = LoadSaved(Path.Combine(directory, "computers.json"));

    private static List<SavedDevice> LoadSaved(string path)
    {
        try
        {
            // Do not trust a hand-edited local index. Attackers can inflate it
            // to make an unattended viewer many megabytes of startup memory.
            if (!File.Exists(path) || new FileInfo(path).Length >= 65536) return [];
            // Only entries with nine-digit ids that do not start with zero, and names of 1 to 60
            // characters, are kept. A non-default name without NameChanged takes LastConnected as
            // its timestamp, so that MergeCloud has a time to compare. The first copy of each id
            // is kept, and 24 entries at most.
            return (JsonSerializer.Deserialize<List<SavedDevice>>(File.ReadAllBytes(path)) ?? [])
                .Where(item => item is { Id.Length: 9 } and { Id: [not '0', ..] } && item.Id.All(char.IsAsciiDigit)
                    && item.Name is { Length: > 0 and <= 60 })
                .Select(item => item is { NameChanged: null, Name: not "Компьютер" }
                    ? item with { NameChanged = item.LastConnected } : item)
                .DistinctBy(item => item.Id)
                .Take(24)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        { return []; }
    }

    /// <summary>
    /// Callers get a copy, so they never see or change the live list.
    /// </summary>
    public IReadOnlyList<SavedDevice> Saved => entries.ToArray();

    public string Cover(string id) =>
        Path.Combine(root, Relay.DeviceId(id) + ".jpg");
    /// <summary>
    /// The file name is the SHA-256 hex of the trimmed, upper-cased company, so " acme" and "ACME"
    /// share one logo file, and the name holds only hex characters.
    /// </summary>
    public string CompanyLogo(string company) =>
        Path.Combine(root, "logo-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            company.Trim().ToUpperInvariant()))) + ".jpg");

    public void UpdateDetails(string id, string name, string company, string note)
    {
        name = name.Trim(); company = company.Trim(); note = note.Trim();
        if (name.Length is < 1 or > 60 || name.Any(char.IsControl))
            throw new FormatException("Введите название до 60 символов.");
        if (company.Length > 80 || company.Any(char.IsControl) || note.Length > 220)
            throw new FormatException("Организация до 80 символов, комментарий до 220.");
        int index = entries.FindIndex(item => item.Id == id);
        // Unknown ids are ignored, but only after the values have passed validation.
        if (index < 0) return;
        // An empty company or note is stored as null. NameChanged moves only when the name really
        // differs, so editing only the note keeps the old name timestamp.
        var next = entries[index] with { Name = name, Company = company.Length == 0 ? null : company,
            Note = note.Length == 0 ? null : note,
            NameChanged = entries[index].Name != name ? DateTimeOffset.UtcNow : entries[index].NameChanged };
        // The index is written from a copy, and memory is updated only after Write succeeds, so a
        // failed write leaves memory matching the disk.
        var snapshot = entries.ToArray(); snapshot[index] = next;
        Directory.CreateDirectory(root);
        Write(this.index, JsonSerializer.SerializeToUtf8Bytes(snapshot));
        entries[index] = next;
    }

    /// <summary>Company logo is shared by cards with the same readable name.</summary>
    public void SetCompanyLogo(string company, byte[] bytes)
    {
        // Blank names or names over 80 characters are rejected, and so are images under 4 bytes or
        // over 512 KiB.
        if (string.IsNullOrWhiteSpace(company) || company.Length > 80
            || bytes.Length is < 4 or > 512 * 1024)
            throw new IOException("Не удалось сохранить логотип.");
        Directory.CreateDirectory(root);
        Write(CompanyLogo(company), bytes);
    }

    public SavedDevice Remember(string id)
    {
        // The value returned by Relay.DeviceId is the form that is stored and compared.
        id = Relay.DeviceId(id);
        SavedDevice? old = entries.Find(item => item.Id == id);
        SavedDevice device = old is null
            ? new SavedDevice(id, "Компьютер", DateTimeOffset.Now)
            : old with { LastConnected = DateTimeOffset.Now };
        if (old is not null) entries.Remove(old);
        entries.Insert(0, device);
        // Example: with 24 entries and a new id, the insert makes 25. The last entry is dropped
        // and its cover file deleted; an IOException while deleting is ignored. Moving an existing
        // entry to the front leaves the count unchanged.
        if (entries.Count > 24)
        {
            var removed = entries[^1];
            entries.RemoveAt(entries.Count - 1);
            try { File.Delete(Cover(removed.Id)); } catch (IOException) { }
        }
        Save();
        return device;
    }

    public void Rename(string id, string name)
    {
        name = name.Trim();
        if (name.Length is < 1 or > 60) throw new FormatException("Введите название до 60 символов.");
        int index = entries.FindIndex(item => item.Id == id);
        if (index < 0) return;
        // NameChanged is stamped on every call, so this name wins against older cloud names in
        // MergeCloud.
        entries[index] = entries[index] with { Name = name, NameChanged = DateTimeOffset.UtcNow };
        Save();
    }

    /// <summary>
    /// Cards carry only the id, the name and both timestamps. Company, note and the cover flag stay
    /// local.
    /// </summary>
    public IReadOnlyList<CloudCard> CloudCards() => entries
        .Select(item => new CloudCard(item.Id, item.Name, item.LastConnected, item.NameChanged)).ToArray();

    /// <summary>Merge cloud cards into the local viewer history.</summary>
    public bool MergeCloud(IReadOnlyList<CloudCard> cards)
    {
        // Ids are unique here because loading removes duplicates and Remember removes an entry
        // before inserting it.
        var merged = entries.ToDictionary(item => item.Id);
        foreach (var card in cards)
        {
            // Cards are checked by the same id and name rules used when loading, and names with
            // control characters are also skipped.
            if (card is not { Id: { Length: 9 } } || card.Id[0] == '0' || !card.Id.All(char.IsAsciiDigit)
                || card.Name is not { Length: > 0 and <= 60 } || card.Name.Any(char.IsControl)) continue;
            if (!merged.TryGetValue(card.Id, out SavedDevice? old))
                merged[card.Id] = new SavedDevice(card.Id, card.Name, card.LastConnectedAt, false, card.NameChangedAt);
            else
            {
                // A lifted comparison with null is false, so the second clause lets a dated card
                // replace an undated local name. Example: card at 10:05 against local at 10:00
                // takes the card name; a card with no date keeps the local name.
                bool newerName = card.NameChangedAt > old.NameChanged
                    || (card.NameChangedAt is not null && old.NameChanged is null);
                merged[card.Id] = old with { Name = newerName ? card.Name : old.Name,
                    NameChanged = newerName ? card.NameChangedAt : old.NameChanged,
                    LastConnected = card.LastConnectedAt > old.LastConnected
                        ? card.LastConnectedAt : old.LastConnected };
            }
        }
        // The newest connection comes first and ties are ordered by id. Devices past 24 leave the
        // index, but their cover files stay.
        var values = merged.Values
            .OrderByDescending(item => item.LastConnected).ThenBy(item => item.Id).Take(24).ToArray();
        // SavedDevice equality is compared in order, so a merge that changes nothing writes
        // nothing and returns false.
        if (entries.SequenceEqual(values)) return false;
        Directory.CreateDirectory(root);
        Write(index, JsonSerializer.SerializeToUtf8Bytes(values));
        entries.Clear(); entries.AddRange(values);
        return true;
    }

    /// <summary>Cache never overwrites a custom card image.</summary>
    public void SetCover(string id, byte[] bytes, bool custom)
    {
        int index = entries.FindIndex(item => item.Id == id);
        // A cached image is discarded when the entry already has a custom cover; unknown ids are
        // discarded too.
        if (index < 0 || (!custom && entries[index].CustomCover)) return;
        if (bytes.Length is < 4 or > 512 * 1024) throw new IOException("Не удалось сохранить обложку.");
        Directory.CreateDirectory(root);
        Write(Cover(id), bytes);
        // The flag is only ever set here, and the index is written only when it turns on.
        if (custom && !entries[index].CustomCover) { entries[index] = entries[index] with { CustomCover = true }; Save(); }
    }

    private void Save()
    {
        Directory.CreateDirectory(root);
        Write(index, JsonSerializer.SerializeToUtf8Bytes(entries));
    }

    private static void Write(string path, byte[] bytes)
    {
        // A fresh GUID gives each write its own staging file. The move overwrites the target, and
        // finally removes the staging file if writing or moving failed.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".part";
        try { File.WriteAllBytes(temp, bytes); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
