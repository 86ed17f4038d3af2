/*
 * Defines an item build plan that is exchanged as JSON, checked strictly on every import and
 * export, tracked against owned item counts and kept in a library of saved builds. Parse first
 * runs a raw JSON type check on the reader's XML view, then deserializes under size and depth
 * quotas, then validates and normalizes the result. Export validates before encoding, and Copy
 * round-trips through both. BuildProgress combines a build with a count callback to produce
 * progress entries shared by each row's alternatives. JsonFiles holds the size-limited encoding
 * and decoding and an atomic write through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;

namespace AeroLTPlus.Core;

[DataContract]
internal sealed class BuildSpec
{
    internal const int MaxRows = 128, MaxAlternatives = 8;

    [DataMember(Name = "schemaVersion", Order = 0, IsRequired = true)] public int Version = 1;
    [DataMember(Name = "name", Order = 1, IsRequired = true)] public string Name = "New build";
    [DataMember(Name = "survivor", Order = 2, EmitDefaultValue = false)] public string Survivor;
    [DataMember(Name = "description", Order = 3, EmitDefaultValue = false)] public string Description;
    [DataMember(Name = "items", Order = 4, IsRequired = true)] public List<BuildItem> Items = [];

    internal static BuildSpec Parse(string json)
    {
        var build = JsonFiles.Decode<BuildSpec>(json, JsonFiles.ExchangeLimit, VerifyTypes);
        build.Validate();
        return build;
    }

    internal string Export()
    {
        Validate();
        return JsonFiles.Encode(this);
    }

    /// <summary>
    /// Round-tripping through JSON gives a deep copy that has also passed full validation; it
    /// throws if this build is invalid.
    /// </summary>
    internal BuildSpec Copy() => Parse(Export());

    /// <summary>
    /// Version 0 is accepted and upgraded to 1 at the end, after its zero targets become null. IDs
    /// are checked once across all items and alternatives in a case-insensitive set, so "A" as one
    /// item and "a" as another row's alternative count as duplicates. A null priority becomes
    /// normal, and a null target means no limit.
    /// </summary>
    internal void Validate()
    {
        if (Version is not (0 or 1))
            throw new InvalidDataException($"Unsupported schemaVersion {Version}. Expected 1.");
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 80)
            throw new InvalidDataException("Name must have 1–80 characters.");
        if (Description?.Length > 1200) throw new InvalidDataException("Description exceeds 1200 characters.");
        // An empty survivor is stored as null, so it is left out of exported JSON.
        if (string.IsNullOrEmpty(Survivor)) Survivor = null;
        else ValidateId(Survivor, "survivor");
        if (Items == null || Items.Count > MaxRows)
            throw new InvalidDataException($"Items must be an array of up to {MaxRows} rows.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string id)
        {
            ValidateId(id, "itemId");
            if (!seen.Add(id)) throw new InvalidDataException("Duplicate item ID: " + id + ".");
        }
        foreach (var item in Items)
        {
            if (item == null) throw new InvalidDataException("Item row is null.");
            Add(item.Id);
            if (Version == 0 && item.Target == 0) item.Target = null;
            if (item.Target is < 1 or > 9999) throw new InvalidDataException(item.Id + ": targetCount must be 1–9999 or null.");
            item.Priority ??= "normal";
            if (item.Priority is not ("low" or "normal" or "high"))
                throw new InvalidDataException(item.Id + ": priority must be low, normal or high.");
            if (item.Order is < 1 or > 9999) throw new InvalidDataException(item.Id + ": order must be 1–9999.");
            if (item.Alternatives?.Length > MaxAlternatives)
                throw new InvalidDataException($"{item.Id}: at most {MaxAlternatives} alternatives.");
            if (item.Alternatives != null) foreach (var id in item.Alternatives) Add(id);
        }
        Version = 1;
    }

    /// <summary>
    /// Rejects IDs that are blank, longer than 160 characters, padded with whitespace or contain
    /// control characters. Nothing here checks the ID against a catalog.
    /// </summary>
    private static void ValidateId(string id, string field)
    {
        if (string.IsNullOrWhiteSpace(id) || id.Length > 160 || id != id.Trim() ||
            id.Any(char.IsControl))
            throw new InvalidDataException("Invalid " + field + ". Expected an internal catalog ID of 1–160 characters.");
    }

    /// <summary>
    /// The JSON reader exposes each value as an XML element whose type attribute names the JSON
    /// type: the root is at depth 0 and its members at depth 1. Checking types here rejects cases
    /// such as a quoted number before the serializer reads the same bytes. Unknown members pass.
    /// </summary>
    private static void VerifyTypes(XmlDictionaryReader reader)
    {
        reader.MoveToContent();
        Type("object", reader);
        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element || reader.Depth != 1) continue;
            switch (reader.LocalName)
            {
                case "schemaVersion": Type("number", reader); break;
                case "name": Type("string", reader); break;
                case "survivor" or "description": Type("string", reader, true); break;
                case "items":
                    Type("array", reader);
                    // Within the items subtree, rows sit at depth 1 and their fields at depth 2;
                    // fields not listed are accepted.
                    using (var rows = reader.ReadSubtree())
                    {
                        while (rows.Read())
                        {
                            if (rows.NodeType != XmlNodeType.Element) continue;
                            var type = rows.GetAttribute("type");
                            if (rows.Depth == 1 && type != "object") throw new InvalidDataException("Each item row must be an object.");
                            if (rows.Depth != 2) continue;
                            var valid = rows.LocalName switch
                            {
                                "itemId" => type == "string",
                                "targetCount" or "order" => type is "number" or "null",
                                "priority" => type is "string" or "null",
                                "alternatives" => type is "array" or "null",
                                _ => true
                            };
                            if (!valid) throw new InvalidDataException("Invalid JSON type for " + rows.LocalName + ".");
                            // Alternative entries sit one level down in their own subtree and must
                            // each be strings, so null entries are refused.
                            if (rows.LocalName == "alternatives" && type == "array")
                                using (var list = rows.ReadSubtree())
                                    while (list.Read())
                                        if (list.Depth == 1 && list.NodeType == XmlNodeType.Element &&
                                            list.GetAttribute("type") != "string")
                                            throw new InvalidDataException("Each alternative ID must be a string.");
                        }
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// A null type passes only when allowNull is set, which lets optional string members be written
    /// as null.
    /// </summary>
    private static void Type(string expected, XmlDictionaryReader reader, bool allowNull = false)
    {
        var type = reader.GetAttribute("type");
        if (type != expected && !(allowNull && type == "null"))
            throw new InvalidDataException("Invalid JSON type for " + reader.LocalName + ". Expected " + expected + ".");
    }
}

[DataContract]
internal sealed class BuildItem
{
    [DataMember(Name = "itemId", Order = 0, IsRequired = true)] public string Id;
    [DataMember(Name = "targetCount", Order = 1, IsRequired = true)] public int? Target = 1;
    [DataMember(Name = "priority", Order = 2, EmitDefaultValue = false)] public string Priority = "normal";
    [DataMember(Name = "alternatives", Order = 3, EmitDefaultValue = false)] public string[] Alternatives;
    [DataMember(Name = "order", Order = 4, EmitDefaultValue = false)] public int? Order;

    /// <summary>
    /// Maps high, normal and low to 3, 2 and 1; any other text counts as normal.
    /// </summary>
    internal int Weight => Priority == "high" ? 3 : Priority == "low" ? 1 : 2;
}

/// <summary>
/// Remaining is null for an open-ended target, and Needed is true in that case too. A target of 3
/// with 1 owned gives Remaining 2.
/// </summary>
internal readonly struct GoalProgress
{
    internal readonly int Owned;
    internal readonly int? Remaining;
    internal readonly bool PriorityNeeded;

    internal GoalProgress(BuildItem item, int owned)
    {
        Owned = owned;
        Remaining = item.Target is { } target ? Math.Max(0, target - owned) : null;
        // A high-priority goal stays urgent until it is met, and it stays urgent indefinitely when
        // it has no target.
        PriorityNeeded = item.Priority == "high" && Remaining != 0;
    }

    internal bool Needed => Remaining != 0;
}

internal static class BuildProgress
{
    /// <summary>
    /// Sums the counts for an item and its alternatives, treating negatives as zero and capping the
    /// sum at int.MaxValue, so 2 of the item plus 1 alternative meets a target of 3. The same
    /// progress is stored under every ID in the row, so a lookup by any alternative works. Once
    /// Validate has run, IDs are unique across rows, so no row overwrites another. The destination
    /// stays empty for a null build.
    /// </summary>
    internal static void Refresh(BuildSpec build, Func<string, int> count,
        Dictionary<string, GoalProgress> destination)
    {
        destination.Clear();
        if (build == null) return;
        foreach (var item in build.Items)
        {
            var owned = Math.Max(0, count(item.Id));
            if (item.Alternatives != null)
                foreach (var alternative in item.Alternatives)
                    owned = (int)Math.Min(int.MaxValue, owned + (long)Math.Max(0, count(alternative)));
            var progress = new GoalProgress(item, owned);
            destination[item.Id] = progress;
            if (item.Alternatives != null)
                foreach (var alternative in item.Alternatives) destination[alternative] = progress;
        }
    }
}

[DataContract]
internal sealed class SavedBuild
{
    [DataMember] public string Id;
    [DataMember] public BuildSpec Build;
}

[DataContract]
internal sealed class Library
{
    internal const int MaxBuilds = 32;
    [DataMember] public int Version = 1;
    [DataMember] public string ActiveId;
    [DataMember] public List<SavedBuild> Builds = [];

    /// <summary>
    /// Null when no entry matches ActiveId, which includes a null ActiveId.
    /// </summary>
    internal BuildSpec Active => Builds.FirstOrDefault(entry => entry.Id == ActiveId)?.Build;

    /// <summary>
    /// Capacity is checked before validation. The new entry gets a fresh 32-hex-digit ID and
    /// becomes active only when setActive is true.
    /// </summary>
    internal SavedBuild Add(BuildSpec build, bool setActive)
    {
        if (Builds.Count >= MaxBuilds) throw new InvalidDataException($"The library holds at most {MaxBuilds} builds.");
        build.Validate();
        var saved = new SavedBuild { Id = Guid.NewGuid().ToString("N"), Build = build };
        Builds.Add(saved);
        if (setActive) ActiveId = saved.Id;
        return saved;
    }

    /// <summary>
    /// Each entry needs a build and a unique ID in the N GUID format. An ActiveId that names no
    /// entry is cleared rather than rejected.
    /// </summary>
    internal void Validate()
    {
        if (Version != 1 || Builds == null || Builds.Count > MaxBuilds)
            throw new InvalidDataException("Invalid build library version or size.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in Builds)
        {
            if (entry?.Build == null || !Guid.TryParseExact(entry.Id, "N", out _) || !ids.Add(entry.Id))
                throw new InvalidDataException("Invalid or duplicate build library entry.");
            entry.Build.Validate();
        }
        if (ActiveId != null && !ids.Contains(ActiveId)) ActiveId = null;
    }
}

internal static class JsonFiles
{
    /// <summary>
    /// Byte limits: one for exchanged builds and a larger one for library files.
    /// </summary>
    internal const int ExchangeLimit = 128 * 1024, LibraryLimit = 4 * 1024 * 1024;
    /// <summary>
    /// Writes no byte-order mark and throws on invalid text, such as a lone surrogate, instead of
    /// replacing it.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    internal static T Decode<T>(string text, int byteLimit,
        Action<XmlDictionaryReader> checkTypes = null)
    {
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidDataException("JSON is empty.");
        // The character count is a cheap first bound, since every char encodes to at least one
        // byte; the exact UTF-8 byte count follows.
        if (text.Length > byteLimit || Utf8.GetByteCount(text) > byteLimit)
            throw new InvalidDataException($"JSON exceeds the {byteLimit / 1024} KiB limit.");
        JsonShape.Validate(text);
        var bytes = Utf8.GetBytes(text);
        // Caps nesting at 24 levels and any single string at 32768 characters.
        var quotas = new XmlDictionaryReaderQuotas
        {
            MaxDepth = 24, MaxStringContentLength = 32768, MaxArrayLength = byteLimit,
            MaxBytesPerRead = 4096, MaxNameTableCharCount = 32768
        };
        // The type check uses its own reader over the same bytes, so the serializer below starts
        // from the beginning.
        if (checkTypes != null)
            using (var types = JsonReaderWriterFactory.CreateJsonReader(bytes, quotas))
                checkTypes(types);
        using var reader = JsonReaderWriterFactory.CreateJsonReader(bytes, quotas);
        var value = Serializer<T>(byteLimit).ReadObject(reader);
        // Refuses any content after the first document.
        if (reader.Read() && reader.MoveToContent() != XmlNodeType.None)
            throw new InvalidDataException("JSON must contain one document.");
        // A literal null document deserializes to null and is rejected here.
        return value is T typed ? typed : throw new InvalidDataException("JSON document is null.");
    }

    /// <summary>
    /// Output is indented with two spaces; an oversized result throws rather than being returned.
    /// </summary>
    internal static string Encode<T>(T value, int byteLimit = ExchangeLimit)
    {
        using var stream = new MemoryStream();
        using (var writer = JsonReaderWriterFactory.CreateJsonWriter(
            stream, Utf8, false, true, "  "))
            Serializer<T>(byteLimit).WriteObject(writer, value!);
        if (stream.Length > byteLimit)
            throw new InvalidDataException($"JSON exceeds the {byteLimit / 1024} KiB limit.");
        return Utf8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Never writes type hints and writes dictionaries as plain JSON objects. The item cap scales
    /// with the byte limit: ExchangeLimit gives 32768.
    /// </summary>
    private static DataContractJsonSerializer Serializer<T>(int limit) =>
        new(typeof(T), new DataContractJsonSerializerSettings
        {
            EmitTypeInformation = EmitTypeInformation.Never,
            MaxItemsInObjectGraph = limit / 4,
            UseSimpleDictionaryFormat = true
        });

    /// <summary>
    /// Checks the file length before reading. A leading U+FEFF left in the decoded text is removed.
    /// </summary>
    internal static string Read(string path, int limit)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > limit) throw new InvalidDataException($"File exceeds the {limit / 1024} KiB limit.");
        using var reader = new StreamReader(stream, Utf8, false);
        var text = reader.ReadToEnd();
        return text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;
    }

    /// <summary>
    /// The JSON goes to a uniquely named temporary file in the target directory, is flushed to
    /// disk, and then replaces or moves onto the target, so a failed write leaves any earlier file
    /// whole. With overwrite false, an existing target makes the move throw; the finally block
    /// deletes any temporary file left behind.
    /// </summary>
    internal static void Write(string path, string json, bool overwrite)
    {
        var full = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(full);
        Directory.CreateDirectory(directory);
        var temp = Path.Combine(directory, $".aeroltplus-{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var bytes = Utf8.GetBytes(json);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            if (overwrite && File.Exists(full)) File.Replace(temp, full, null);
            else File.Move(temp, full);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
