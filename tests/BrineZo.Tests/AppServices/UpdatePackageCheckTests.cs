using System.IO.Compression;
using BrineZo.App.Services;

namespace BrineZo.Tests.AppServices;

/// <summary>An update package checked before it's applied, built here as Velopack lays one out,
/// with every program signed by the publisher.</summary>
public sealed class UpdatePackageCheckTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("bm-update-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void TheProgramsOwnFilesPassAndANoticesFileBesideItIsRefused()
    {
        var check = new UpdatePackageCheck(new Signed(), "Example Publisher");
        string[] own = ["lib/app/BrineZo.exe", "lib/app/BrineZo.dll", "lib/app/bm-agent.exe", "lib/app/BrineZo.deps.json",
            "lib/app/BrineZo.runtimeconfig.json", "lib/app/sq.version", "BrineZo.nuspec"];

        Assert.Equal(PackageVerdict.Pass, check.Check(Package("own.nupkg", own)));
        Assert.Equal("lib/app/ThirdPartyNotices.txt: unexpected file",
            check.Check(Package("notices.nupkg", [.. own, "lib/app/ThirdPartyNotices.txt"])).Reason);
    }

    private string Package(string name, IEnumerable<string> entries)
    {
        var path = Path.Combine(_dir, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var entry in entries)
        {
            using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
            writer.Write(entry.EndsWith(".json") ? "{}" : "x");
        }
        return path;
    }

    /// <summary>Every program carries the publisher's own signature.</summary>
    private sealed class Signed : ISignatureReader
    {
        public SignatureInfo? Read(string path) => new(SignatureStatus.Trusted, "Example Publisher", "Example Publisher",
            UpdatePackageCheck.PublisherRoot, [UpdatePackageCheck.PublicTrustEku]);
    }
}
