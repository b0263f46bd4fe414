using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace CloudlessCam.Pacemaker.Tests;

public class LoggingTests
{
    [Fact]
    public async Task EntriesAreWrittenAsXmlBesideTheProgram()
    {
        var message = $"log entry {Guid.NewGuid()}";

        Logging.Info(message);
        await Logging.FlushAsync();

        var log = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "CloudlessCam.log.xml"));
        Assert.Matches(
            @"<E><T>\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}</T><L>Info</L><P>[^<]+:\d+</P><MN>EntriesAreWrittenAsXmlBesideTheProgram</MN><SF>LoggingTests.cs</SF><LN>\d+</LN><M>" + Regex.Escape(message) + "</M></E>",
            log);
    }

    [Fact]
    public async Task ExceptionTextWithAngleBracketsAndAmpersandsStaysWellFormedXml()
    {
        var id = Guid.NewGuid().ToString();
        var exception = new InvalidOperationException($"List<int> & {id}");

        Logging.Error(exception);
        await Logging.FlushAsync();

        var entry = File.ReadAllLines(Logging.LogFilePath).Single(line => line.Contains(id));
        Assert.Equal(exception.ToString(), XElement.Parse(entry).Element("M")!.Value);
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

    [Fact]
    public async Task LogPast128MiBIsRotatedIntoZipInTempFolder()
    {
        await Logging.FlushAsync();
        long rotatedLength;
        using (var stream = new FileStream(Logging.LogFilePath, FileMode.Append))
        {
            stream.SetLength(128L * 1024 * 1024 + 1);
            rotatedLength = stream.Length;
        }

        await Logging.CheckAndRotateLogFileAsync();
        await Logging.FlushAsync();

        var zipPath = Regex.Match(File.ReadAllText(Logging.LogFilePath), @"Log file rotated and compressed to: (\S+\.zip)").Groups[1].Value;
        Assert.Equal(Path.GetTempPath(), Path.GetDirectoryName(zipPath) + Path.DirectorySeparatorChar);
        using (var archive = ZipFile.OpenRead(zipPath))
        {
            Assert.Equal(rotatedLength, archive.GetEntry("CloudlessCam.log.xml")!.Length);
        }

        File.Delete(zipPath);
        Assert.True(new FileInfo(Logging.LogFilePath).Length < 1024 * 1024);
    }
}
