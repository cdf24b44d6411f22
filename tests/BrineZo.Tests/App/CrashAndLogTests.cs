using BrineZo.App.Reports;
using BrineZo.App.Services;
using Microsoft.Extensions.Time.Testing;

namespace BrineZo.Tests.App;

public sealed class CrashAndLogTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("bm-crash-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void ACrashThatEndedTheLastRunIsOfferedOnce()
    {
        var time = new FakeTimeProvider(new DateTimeOffset(2026, 3, 4, 5, 6, 7, 890, TimeSpan.Zero));
        var lastRun = new CrashReporter(_folder, time);
        lastRun.Write(new InvalidOperationException("boom"), "UI thread", fatal: true);
        time.Advance(TimeSpan.FromSeconds(1));
        lastRun.Write(new IOException("minor"), "task", fatal: false);
        time.Advance(TimeSpan.FromMinutes(1));

        var thisRun = new CrashReporter(_folder, time);
        var offered = thisRun.TakeUnreported();
        thisRun.Write(new Exception("this run's"), "AppDomain", fatal: true);

        Assert.NotNull(offered);
        Assert.Contains("boom", File.ReadAllText(offered));
        Assert.Equal(new DateTimeOffset(2026, 3, 4, 5, 6, 7, 890, TimeSpan.Zero), CrashReporter.TimeOf(offered));
        Assert.Null(thisRun.TakeUnreported());
        time.Advance(TimeSpan.FromMinutes(1));
        Assert.Contains("this run's", File.ReadAllText(new CrashReporter(_folder, time).TakeUnreported()!));
        Assert.Equal(3, thisRun.Files().Count);
        Assert.Null(CrashReporter.TimeOf(Path.Combine(_folder, "offered.txt")));
    }

    [Fact]
    public void TheLogTailReadsTheNewestLinesAcrossDaysOldestFirst()
    {
        File.WriteAllLines(Path.Combine(_folder, "brinezo-20260301.log"), ["a1", "a2", "a3"]);
        File.WriteAllLines(Path.Combine(_folder, "brinezo-20260302.log"), ["b1", "b2"]);
        File.WriteAllText(Path.Combine(_folder, "other.log"), "x\n");
        // Held open for writing, as Serilog's sink holds today's file.
        using var writing = new FileStream(Path.Combine(_folder, "brinezo-20260302.log"), FileMode.Open, FileAccess.Write, FileShare.ReadWrite);

        Assert.Equal(["a3", "b1", "b2"], AppLogging.Tail(3, _folder));
        Assert.Equal(["a1", "a2", "a3", "b1", "b2"], AppLogging.Tail(200, _folder));
        Assert.Empty(AppLogging.Tail(5, Path.Combine(_folder, "none")));
    }

    [Fact]
    public void TheLogWrittenBySerilogIsTheOneTheTailReads()
    {
        AppLogging.Configure(_folder);
        Serilog.Log.Information("Started {What}", "here");
        Serilog.Log.CloseAndFlush();

        Assert.Contains(AppLogging.Tail(10, _folder), line => line.Contains("Started \"here\"") || line.Contains("Started here"));
    }

    [Theory]
    [InlineData("mail alex.doe@example.org now", "mail [email] now")]
    [InlineData("Authorization: Bearer eyJhbGciOi.abc-def", "Authorization: Bearer [hidden]")]
    [InlineData("GET https://calendar.example.com/ical/private-4f2a/basic.ics?k=1 failed", "GET https://calendar.example.com/[hidden] failed")]
    [InlineData(@"at C:\Users\alex\AppData\x", @"at C:\Users\[user]\AppData\x")]
    [InlineData("/home/alex/.config", "/home/[user]/.config")]
    [InlineData("meter 127.0.0.1 ok", "meter 127.0.0.1 ok")]
    public void RedactionTakesOutWhatIdentifiesAPerson(string text, string redacted) =>
        Assert.Equal(redacted, AppLogging.Redact(text));
}
