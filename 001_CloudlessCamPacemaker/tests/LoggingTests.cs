using System.IO.Compression;
using System.Text.RegularExpressions;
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
