/*
 * Checks that PnpUtilParser.ParseEnumDrivers turns pnputil /enum-drivers text into one driver
 * record per block of "Name: value" lines. Blank lines separate the blocks, and a header line that
 * is not a field is ignored. The cases cover CRLF and LF line endings, a field missing from a
 * block, an extra field before the version line, and input holding only whitespace.
 */
using DriverUpdater.Core.Services;

namespace DriverUpdater.Core.Tests;

/// <summary>Job: the installed drivers list, read from pnputil /enum-drivers.</summary>
public class PnpUtilParserTests
{
    [Fact]
    public void ParseEnumDrivers_ReadsEachOemBlockAndSkipsTheHeader()
    {
        // The Provider Name value itself holds a colon, so the parser must split each line at its
        // first colon only.
        var output = string.Join("\r\n",
            "Microsoft PnP Utility",
            "",
            "Published Name:     oem3.inf",
            "Original Name:      netwtw.inf",
            "Provider Name:      Intel: Wireless",
            "Class Name:         Network adapters",
            "Class GUID:         {4d36e972-e325-11ce-bfc1-08002be10318}",
            "Driver Version:     06/21/2006 10.0.19041.1",
            "Signer Name:        Microsoft Windows Hardware Compatibility Publisher",
            "",
            "Published Name:     oem12.inf",
            "Original Name:      usbaudio.inf",
            "Provider Name:      Realtek",
            "Class Name:         Sound",
            "Class GUID:         {4d36e96c-e325-11ce-bfc1-08002be10318}",
            "Driver Version:     03/15/2021 6.0.9100.1",
            "");

        var drivers = PnpUtilParser.ParseEnumDrivers(output);

        Assert.Equal(2, drivers.Count);
        var first = drivers[0];
        Assert.Equal("oem3.inf", first.PublishedInfName);
        Assert.Equal("netwtw.inf", first.Name);
        Assert.Equal("Intel: Wireless", first.Provider);
        Assert.Equal("Network adapters", first.ClassName);
        Assert.Equal("{4d36e972-e325-11ce-bfc1-08002be10318}", first.ClassGuid);
        // Driver Version carries a date followed by the version. The date part becomes
        // InstalledOn, read month first.
        Assert.Equal("10.0.19041.1", first.Version);
        Assert.Equal(new DateTime(2006, 6, 21), first.InstalledOn);
        Assert.Equal("Microsoft Windows Hardware Compatibility Publisher", first.SignerName);

        var second = drivers[1];
        Assert.Equal("oem12.inf", second.PublishedInfName);
        Assert.Equal("Sound", second.ClassName);
        Assert.Equal("6.0.9100.1", second.Version);
        // The second block has no Signer Name line, so that field falls back to an empty string,
        // not null.
        Assert.Equal(string.Empty, second.SignerName);
    }

    [Fact]
    public void ParseEnumDrivers_ExtensionDriverLineBeforeVersionKeepsVersionDateAndSigner()
    {
        // The lines are joined with bare LF, so the parser cannot depend on CRLF. The Extension ID
        // line sits between Class GUID and Driver Version.
        var output = string.Join("\n",
            "Published Name:     oem40.inf",
            "Original Name:      audioext.inf",
            "Provider Name:      Realtek",
            "Class Name:         Extensions",
            "Class GUID:         {e2f84ce7-8efa-411c-aa69-97454ca4cb57}",
            "Extension ID:       {c1a2b3d4-0000-4000-8000-000000000001}",
            "Driver Version:     03/15/2021 6.0.9100.1",
            "Signer Name:        Microsoft Windows Hardware Compatibility Publisher");

        // Assert.Single also proves that the Extension ID line does not start a second record.
        var driver = Assert.Single(PnpUtilParser.ParseEnumDrivers(output));

        Assert.Equal("6.0.9100.1", driver.Version);
        Assert.Equal(new DateTime(2021, 3, 15), driver.InstalledOn);
        Assert.Equal("Microsoft Windows Hardware Compatibility Publisher", driver.SignerName);
    }

    [Fact]
    public void ParseEnumDrivers_BlankOutputGivesEmptyList()
    {
        // Whitespace and a line break alone give no records and no error.
        Assert.Empty(PnpUtilParser.ParseEnumDrivers(" \r\n"));
    }
}
