using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrineZo.Core.Agents;

/// <summary>
/// Edits another program's JSON settings file in place, as safely as a file we don't own allows.
/// </summary>
/// <remarks>
/// The file is read whole, handed to the caller's edit as a JSON object, and written back only when
/// the edit says it changed something. Before the write the old contents go to a
/// «.brinezo-backup» file beside it. The new contents are written to a temporary file and moved
/// over the original, after checking that nobody changed the original since it was read; a change
/// reruns the edit on the new contents, and one that keeps happening gives Conflict. Links, files
/// that live only online, files past the size limit and files that aren't a JSON object are left
/// alone.
/// </remarks>
public sealed class ConfigFileEditor
{
    /// <summary>How many times an edit is rerun when the file keeps changing under it.</summary>
    private const int Attempts = 3;

    /// <summary>The size limit <see cref="Read"/> uses.</summary>
    private const int ReadLimit = 32 * 1024 * 1024;

    // FILE_ATTRIBUTE_RECALL_ON_OPEN and FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS: a cloud file whose
    // contents are not on this machine.
    private const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    private static readonly JsonDocumentOptions ParseOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    public ConfigFileEditor(int maxBytes)
    {
        Limit = maxBytes;
    }

    /// <summary>The largest file that is read, in bytes.</summary>
    public int Limit { get; }

    /// <summary>Called with the path just before the original is replaced; tests use it to change
    /// the file at the worst moment.</summary>
    public Action<string>? BeforeReplace { get; set; }

    /// <summary>
    /// Runs <paramref name="edit"/> on the file's object and writes the result when it returns true.
    /// The edit may run more than once. An <see cref="InvalidDataException"/> from it means the file
    /// holds something it won't edit around, and gives Unparseable.
    /// </summary>
    /// <param name="createIfMissing">Whether a missing file (in a folder that exists) starts as an
    /// empty object; otherwise it gives Missing.</param>
    public EditResult Edit(string path, Func<JsonObject, bool> edit, bool createIfMissing)
    {
        try
        {
            for (var attempt = 0; attempt < Attempts; attempt++)
            {
                var read = Load(path, Limit);
                JsonObject root;
                if (read.State == ConfigReadState.Missing)
                {
                    // A missing folder means the tool itself isn't there.
                    if (!createIfMissing || !Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(path))))
                        return EditResult.Missing;
                    root = new JsonObject();
                }
                else if (read.State != ConfigReadState.Ok)
                {
                    return ToEdit(read.State);
                }
                else
                {
                    root = read.Root!;
                }

                try
                {
                    if (!edit(root))
                        return EditResult.Unchanged;
                }
                catch (InvalidDataException)
                {
                    return EditResult.Unparseable;
                }

                var bytes = Encoding.UTF8.GetBytes(root.ToJsonString(WriteOptions));
                if (Replace(path, read.Bytes, bytes))
                    return EditResult.Changed;
            }
            return EditResult.Conflict;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return EditResult.Failed;
        }
    }

    /// <summary>The file's object, or null when it is missing or can't be read as one.</summary>
    public static JsonObject? Read(string path) => Inspect(path, ReadLimit).Root;

    /// <summary>How the file reads; Root is set only when the state is Ok.</summary>
    public static ConfigRead Inspect(string path, int limit)
    {
        try
        {
            var read = Load(path, limit);
            return new ConfigRead(read.State, read.Root);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return new ConfigRead(ConfigReadState.Failed, null);
        }
    }

    /// <summary>The file's bytes as read (null when missing) and its object when it is one.</summary>
    private sealed record Loaded(ConfigReadState State, JsonObject? Root, byte[]? Bytes);

    private static Loaded Load(string path, int limit)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
            return new Loaded(ConfigReadState.Missing, null, null);
        if (info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            return new Loaded(ConfigReadState.Linked, null, null);
        if ((info.Attributes & (FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess)) != 0)
            return new Loaded(ConfigReadState.OnlineOnly, null, null);
        if (info.Length > limit)
            return new Loaded(ConfigReadState.TooLarge, null, null);

        var bytes = File.ReadAllBytes(path);
        // The file may have grown since it was measured.
        if (bytes.Length > limit)
            return new Loaded(ConfigReadState.TooLarge, null, null);
        // An empty file is an empty settings object.
        if (Encoding.UTF8.GetString(bytes).Trim().TrimStart('\uFEFF').Length == 0)
            return new Loaded(ConfigReadState.Ok, new JsonObject(), bytes);
        try
        {
            // The JSON reader refuses a byte order mark, which Windows editors often write first.
            var json = bytes.AsSpan(bytes.AsSpan().StartsWith("\uFEFF"u8) ? 3 : 0);
            return JsonNode.Parse(json, documentOptions: ParseOptions) is JsonObject root
                ? new Loaded(ConfigReadState.Ok, root, bytes)
                : new Loaded(ConfigReadState.Unparseable, null, bytes);
        }
        catch (JsonException)
        {
            return new Loaded(ConfigReadState.Unparseable, null, bytes);
        }
    }

    /// <summary>Writes the new contents over the file if it still holds <paramref name="before"/>;
    /// false when it changed in between.</summary>
    private bool Replace(string path, byte[]? before, byte[] after)
    {
        var temp = path + ".brinezo-" + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            File.WriteAllBytes(temp, after);
            BeforeReplace?.Invoke(path);
            if (!Holds(path, before))
                return false;
            if (before is not null)
                File.WriteAllBytes(path + ".brinezo-backup", before);
            File.Move(temp, path, overwrite: true);
            return true;
        }
        finally
        {
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }

    private static bool Holds(string path, byte[]? expected)
    {
        if (!File.Exists(path))
            return expected is null;
        return expected is not null && File.ReadAllBytes(path).AsSpan().SequenceEqual(expected);
    }

    private static EditResult ToEdit(ConfigReadState state) => state switch
    {
        ConfigReadState.Unparseable => EditResult.Unparseable,
        ConfigReadState.TooLarge => EditResult.TooLarge,
        ConfigReadState.Linked => EditResult.Linked,
        ConfigReadState.OnlineOnly => EditResult.OnlineOnly,
        _ => EditResult.Failed,
    };
}
