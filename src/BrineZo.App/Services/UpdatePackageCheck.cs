using System.IO.Compression;
using System.Text.Json;

namespace BrineZo.App.Services;

/// <summary>
/// The update package is checked before it's applied: Velopack's own check is a SHA-512 from
/// the same feed, which doesn't catch a tampered feed or name the signer. This reads and
/// verifies every executable file in the package: our publisher's Authenticode signature,
/// anchored to a fixed trust root rather than a certificate that could be planted locally.
/// Other files must match a small shape: the app's own few data files, or the package's icon
/// and manifests.
/// </summary>
public sealed class UpdatePackageCheck(ISignatureReader signatures, string publisher)
{
    /// <summary>The root the publisher's signing certificate chains to.</summary>
    public const string PublisherRoot = "F40042E2E5F7E8EF8189FED15519AECE42C3BFA2";
    /// <summary>The OID publicly trusted (non-private-CA) certificates carry.</summary>
    public const string PublicTrustEku = "1.3.6.1.4.1.311.97.1.0";

    /// <summary>Signers a package of ours may legitimately carry that we didn't sign ourselves.</summary>
    public static readonly IReadOnlySet<string> ThirdParty = new HashSet<string>(StringComparer.Ordinal)
    {
        "Microsoft Corporation",
        "Community Toolkit (.NET Foundation)",
        "Reactive Extensions for .NET (.NET Foundation)",
        "Jonathan Skeet",
        "Claire Novotny LLC",
    };

    // Helper programs of ours whose names don't start with the app's; they need our signature too.
    private static readonly HashSet<string> OwnHelpers = new(StringComparer.OrdinalIgnoreCase)
    {
        "bm-agent.exe",
        "bm-mcp.exe",
    };

    private static readonly HashSet<string> AppDataFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "BrineZo.deps.json",
        "BrineZo.runtimeconfig.json",
        "sq.version",
    };

    private static readonly HashSet<string> PackageFileTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ".nuspec",
        ".ico",
        ".xml",
        ".rels",
        ".psmdcp",
    };

    private const string App = "lib/app/";

    public PackageVerdict Check(string packagePath)
    {
        // Each call unpacks into its own fresh folder, so two checks running at once never share
        // files; the finally block removes it on every exit.
        var work = Path.Combine(Path.GetTempPath(), "bm-verify-" + Guid.NewGuid().ToString("N"));
        try
        {
            using var zip = ZipFile.OpenRead(packagePath);
            Directory.CreateDirectory(work);
            var exe = false;

            var n = 0;
            foreach (var entry in zip.Entries)
            {
                // Entries ending in '/' are folders and hold no content to check.
                if (entry.FullName.EndsWith('/')) continue;
                // Backslashes become '/', so the path rules below see a single separator whichever
                // tool built the zip.
                var name = entry.FullName.Replace('\\', '/');
                // Rooted names, drive or stream names with ':', and any "." or ".." segment fail
                // the whole package, not just that entry.
                if (name.StartsWith('/') || name.Contains(':') || name.Split('/').Any(part => part == ".." || part == "."))
                    return PackageVerdict.Fail(name + ": path outside the package");

                var file = Path.GetFileName(name);
                var extension = Path.GetExtension(name);
                if (extension.Equals(".dll", StringComparison.OrdinalIgnoreCase)
                    || extension.Equals(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    // The program is written under a counter name, never its name from the
                    // package, so the entry's path never reaches the disk path. Only the extension
                    // is kept, and the counter keeps names unique within one run.
                    var path = Path.Combine(work, n++ + extension);
                    entry.ExtractToFile(path);
                    var problem = CheckProgram(file, signatures.Read(path));
                    // Deleted right away so at most one extracted program sits in the folder at a
                    // time.
                    File.Delete(path);
                    if (problem is not null) return PackageVerdict.Fail(name + ": " + problem);
                    // Only a lib/app/BrineZo.exe that has already passed its signature check
                    // counts toward the pass at the end.
                    exe |= name.Equals(App + "BrineZo.exe", StringComparison.OrdinalIgnoreCase);
                }
                else if (name.StartsWith(App, StringComparison.OrdinalIgnoreCase))
                {
                    // The length test keeps data files directly in lib/app/. For
                    // "lib/app/x/sq.version", 20 - 8 = 12 is not the file name's length of 10, so
                    // the entry fails.
                    if (name.Length - App.Length != file.Length || !AppDataFiles.Contains(file))
                        return PackageVerdict.Fail(name + ": unexpected file");
                    // sq.version only has to match by name; only the JSON files are read and
                    // walked.
                    if (!extension.Equals(".json", StringComparison.OrdinalIgnoreCase)) continue;
                    var problem = CheckHostFile(entry);
                    if (problem is not null) return PackageVerdict.Fail(name + ": " + problem);
                }
                else if (!PackageFileTypes.Contains(extension))
                {
                    return PackageVerdict.Fail(name + ": unexpected file");
                }
            }
            // An empty package, or one without the main program, fails here.
            return exe ? PackageVerdict.Pass : PackageVerdict.Fail("BrineZo.exe is missing");
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException)
        {
            // Read errors become a failed verdict. Other exception types still propagate to the
            // caller.
            return PackageVerdict.Fail("the package couldn't be read (" + e.GetType().Name + ")");
        }
        finally
        {
            // A cleanup failure is swallowed so it can't replace the verdict already returned.
            try
            {
                if (Directory.Exists(work)) Directory.Delete(work, true);
            }
            catch (IOException)
            {
            }
        }
    }

    private string? CheckProgram(string file, SignatureInfo? signature)
    {
        if (signature is null) return "not signed";
        if (signature.Status == SignatureStatus.Invalid) return "signature doesn't verify";
        var ours = string.Equals(signature.SignerName, publisher, StringComparison.Ordinal)
            && string.Equals(signature.RootThumbprint, PublisherRoot, StringComparison.OrdinalIgnoreCase)
            && signature.Ekus.Contains(PublicTrustEku);
        // BrineZo assemblies and helpers are the publisher's own; everything else is a
        // runtime, framework, or dependency whose publisher we recognize by name.
        if (file.StartsWith("BrineZo", StringComparison.OrdinalIgnoreCase)
            || file.StartsWith("BrineZo", StringComparison.OrdinalIgnoreCase)
            || OwnHelpers.Contains(file))
        {
            // Files named as ours need our signer, root and EKU, whatever the third-party rules
            // below would allow.
            return ours ? null : "not signed by " + publisher;
        }
        // Third-party programs also need a chain that verified to a trusted root, not just a
        // signature that isn't invalid.
        if (!ours && signature.Status != SignatureStatus.Trusted) return "signature doesn't chain to a trusted root";
        // The organization must match a ThirdParty entry exactly, case included. A missing
        // organization fails.
        if (!ours && (signature.Organization is null || !ThirdParty.Contains(signature.Organization)))
            return "signed by an unexpected publisher (" + (signature.Organization ?? signature.SignerName) + ")";
        return null;
    }

    private static string? CheckHostFile(ZipArchiveEntry entry)
    {
        // This uses the uncompressed length the archive declares, before anything is read into
        // memory.
        if (entry.Length > 4_000_000) return "too large";
        string text;
        using (var reader = new StreamReader(entry.Open())) text = reader.ReadToEnd();
        try
        {
            using var json = JsonDocument.Parse(text);
            // The root has no property name, so its string values are never treated as hashes.
            return Walk(json.RootElement, null);
        }
        catch (JsonException)
        {
            return "not JSON";
        }
    }

    /// <summary>
    /// Runtime configs have no fixed shape: the apphost's differ by version and can add fields.
    /// What they're checked for is code run from, or paths pointing outside, the package; hashes
    /// are what the updater records for every file, and they're compared as data.
    /// </summary>
    private static string? Walk(JsonElement element, string? property)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var child in element.EnumerateObject())
                {
                    // These names are rejected at any depth, and matching is on substrings, so
                    // prefixed variants are caught too.
                    if (child.Name.Contains("STARTUP_HOOKS", StringComparison.OrdinalIgnoreCase)
                        || child.Name.Contains("ProbingPath", StringComparison.OrdinalIgnoreCase))
                        return "loads code from outside the package";
                    // Property names are tested as well, because these configs can use paths as
                    // keys.
                    if (LeavesAppFolder(child.Name)) return "points outside the app folder";
                    var result = Walk(child.Value, child.Name);
                    if (result is not null) return result;
                }
                return null;
            case JsonValueKind.Array:
                foreach (var child in element.EnumerateArray())
                {
                    var result = Walk(child, property);
                    if (result is not null) return result;
                }
                return null;
            case JsonValueKind.String:
                // A base64 hash can begin with '/', so values under "sha512" are exempt from the
                // path test.
                return property == "sha512" || !LeavesAppFolder(element.GetString()) ? null : "points outside the app folder";
            default:
                return null;
        }
    }

    /// <summary>
    /// True for a rooted path, a drive-qualified path or any ".." segment. "..\x" and "C:/x" leave;
    /// "lib/x" doesn't. A null value counts as staying inside.
    /// </summary>
    private static bool LeavesAppFolder(string? value) =>
        value is not null && (value.StartsWith('/') || value.StartsWith('\\') || value.Contains(":/", StringComparison.Ordinal)
            || value.Contains(":\\", StringComparison.Ordinal) || value.Replace('\\', '/').Split('/').Contains(".."));
}
