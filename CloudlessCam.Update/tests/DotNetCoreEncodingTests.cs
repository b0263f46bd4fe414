using System.Text;
using Xunit;

namespace CloudlessCam.Update.Tests;

public class DotNetCoreEncodingTests
{
    [Fact]
    public void InitializeProvidersMakesCodePage1252Available()
    {
        DotNetCoreEncoding.InitializeProviders();

        Assert.Equal(new byte[] { 0x80 }, Encoding.GetEncoding(1252).GetBytes("€"));
    }
}
