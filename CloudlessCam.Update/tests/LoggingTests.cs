using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace CloudlessCam.Update.Tests;

public class LoggingTests
{
    [Fact]
    public async Task EntriesAreWrittenAsXmlToWorkingDirectoryAndFlushed()
    {
        var id = Guid.NewGuid().ToString();

        Logging.Info($"info {id}");
        Logging.InfoWriteLineAndLog($"console {id}");
        Logging.Debug($"debug {id}");
        Logging.Error(new InvalidOperationException($"error {id}"));
        await Logging.FlushAsync();

        var log = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "CloudlessCam.log.xml"));
        foreach (var (label, message) in new[] { ("Info", "info"), ("Info", "console"), ("Debug", "debug"), ("Error", "System.InvalidOperationException: error") })
        {
            Assert.Matches(
                $@"<E><T>\d{{4}}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{{3}}</T><L>{label}</L><P>[^<]+:\d+</P><MN>EntriesAreWrittenAsXmlToWorkingDirectoryAndFlushed</MN><SF>LoggingTests.cs</SF><LN>\d+</LN><M>{Regex.Escape($"{message} {id}")}</M></E>",
                log);
        }
    }

    [Fact]
    public async Task MessageAndTopLevelMemberNameStayWellFormedXml()
    {
        var id = Guid.NewGuid().ToString();
        var message = $"a<b && c {id}";

        Logging.Info(message, "<Main>$");
        await Logging.FlushAsync();

        var entry = XElement.Parse(File.ReadAllLines(Logging.LogFilePath).Single(line => line.Contains(id)));
        Assert.Equal("<Main>$", entry.Element("MN")!.Value);
        Assert.Equal(message, entry.Element("M")!.Value);
    }

    [Fact]
    public async Task EntryLoggedWhileFlushFollowsAnIdleWaitIsNotLost()
    {
        // Past 128 MiB every flush waits 100 ms for the rotation; D arrives during
        // the flush that follows the idle wait after C.
        const long rotationSize = 128L * 1024 * 1024 + 1;
        var id = Guid.NewGuid().ToString();
        long originalLength;
        using (var stream = new FileStream(Logging.LogFilePath, FileMode.Append))
        {
            originalLength = stream.Length;
            stream.SetLength(rotationSize);
        }
        await Task.Delay(200);

        foreach (var (name, pause) in new[] { ("A", 20), ("B", 150), ("C", 150), ("D", 0) })
        {
            Logging.Info($"{id} {name}");
            await Task.Delay(pause);
        }

        // Read the entries before the rotation that the first flush started 10 s later.
        var deadline = DateTime.UtcNow.AddSeconds(8);
        var entries = "";
        while (!entries.Contains($"{id} D<") && DateTime.UtcNow < deadline)
        {
            await Task.Delay(100);
            using var stream = new FileStream(Logging.LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            stream.Position = rotationSize;
            entries = new StreamReader(stream).ReadToEnd();
        }
        using (var stream = new FileStream(Logging.LogFilePath, FileMode.Open))
        {
            stream.SetLength(originalLength);
        }

        Assert.All(new[] { "A", "B", "C", "D" }, name => Assert.Contains($"{id} {name}<", entries));
    }
}
