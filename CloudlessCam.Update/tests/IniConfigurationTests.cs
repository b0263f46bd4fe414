using System.Globalization;
using Xunit;

namespace CloudlessCam.Update.Tests;

public class IniConfigurationTests
{
    [Fact]
    public void LanguageComesFromConfigurationIniElseFromCurrentCulture()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Configuration.ini");
        var culture = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
            File.Delete(path);
            Assert.Equal("fr", new FreshIniConfiguration().Language);

            File.WriteAllText(path, "[UI]\nLanguage=de\n");
            Assert.Equal("de", new FreshIniConfiguration().Language);
        }
        finally
        {
            File.Delete(path);
            CultureInfo.CurrentCulture = culture;
        }
    }

    private sealed class FreshIniConfiguration : IniConfiguration
    {
    }
}
