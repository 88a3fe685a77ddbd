/*
 * Checks ObservationJournal's on-disk behaviour. Each test gets its own temporary root, deleted on
 * Dispose, and reads `logs/observation.jsonl` under it. The tests cover three cases: one recorded
 * line, an unknown phase being refused, and rotation of an oversized log.
 */
using System.Text.Json;

namespace ZeroGTerminal.Tests;

public sealed class JournalTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("zerog-journal-").FullName;
    private string Log => Path.Combine(_root, "logs", "observation.jsonl");

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void RecordWritesOneSanitisedLine()
    {
        // 150 characters of status are expected to come back as 100, and the page's query is
        // expected to be stripped.
        new ObservationJournal(_root).Record("OBSERVE", new string('s', 150), "https://space.zerog.live/my-ships?tab=cargo", 3);

        var line = Assert.Single(File.ReadAllLines(Log));
        var entry = JsonDocument.Parse(line).RootElement;
        Assert.Equal("OBSERVE", entry.GetProperty("phase").GetString());
        Assert.Equal(new string('s', 100), entry.GetProperty("status").GetString());
        Assert.Equal("https://space.zerog.live/my-ships", entry.GetProperty("page").GetString());
        Assert.Equal(3, entry.GetProperty("links").GetInt32());
    }

    [Fact]
    public void RecordRefusesAnUnknownPhase() =>
        Assert.Throws<ArgumentException>(() => new ObservationJournal(_root).Record("CLICK", "x"));

    [Fact]
    public void RecordRotatesAFileAboveOneMillionBytes()
    {
        var journal = new ObservationJournal(_root);
        // The log is written right after construction, so the test relies on the journal having
        // created the logs folder by then.
        File.WriteAllText(Log, new string('x', 1_000_001));

        journal.Record("RECORD", "application_closed");

        // The old file keeps all 1,000,001 bytes, so it is moved aside rather than trimmed. The
        // new file holds only the new line.
        Assert.Equal(1_000_001, new FileInfo(Path.Combine(_root, "logs", "observation.previous.jsonl")).Length);
        Assert.Contains("application_closed", Assert.Single(File.ReadAllLines(Log)));
    }
}
