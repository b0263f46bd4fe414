using System.Text.RegularExpressions;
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
}
