/*
 * Checks the pure helpers in Util: reducing host input to a label, comparing versions, checking
 * URLs, classifying local hosts and formatting times. None of these need the server or the data
 * folder.
 */
using System;
using SolteVan;
using Xunit;

public class UtilTests
{
    [Fact]
    public void LabelAndFqdnReduceInputToTheLabel()
    {
        // The input is trimmed and lowercased, and the service domain and the trailing dot are
        // stripped.
        Assert.Equal("kunde1", Util.Label(" Kunde1.DDNS.example. "));
        Assert.Equal("kunde1.ddns.example", Util.Fqdn("KUNDE1"));
        // Blank input gives an empty string, not a bare domain.
        Assert.Equal("", Util.Fqdn("  "));
        // Another domain is kept whole, so the form's label check refuses it.
        Assert.Equal("kunde1.other.org", Util.Label("kunde1.other.org"));
    }

    [Fact]
    public void VersionsCompareByNumberNotText()
    {
        // Parts compare as numbers, so 10 beats 4 even though "1" sorts before "4" as text.
        Assert.True(Util.IsNewer("4.10", "4.4.1"));
        // A trailing zero part counts as equal, so the longer version is not newer.
        Assert.False(Util.IsNewer("4.4.1.0", "4.4.1"));
        Assert.False(Util.IsNewer("4.4.0", "4.4.1"));
        // A version with a suffix is never reported as newer.
        Assert.False(Util.IsNewer("5.0-beta", "4.4.1"));
        Assert.False(Util.ValidVersion("1..2"));
    }

    [Fact]
    public void WebPagesMustBeHttpsOnTheServiceHost()
    {
        Uri u;
        Assert.True(Util.IsOwnWebPage("https://ddns-service.example/download", out u));
        Assert.False(Util.IsOwnWebPage("http://ddns-service.example/download", out u));
        // Only the exact host passes, and on failure the out value is null.
        Assert.False(Util.IsOwnWebPage("https://ddns-service.example.evil.org/", out u));
        Assert.Null(u);
        Assert.True(Util.IsHaUrl("http://homeassistant.local:8123", out u));
        Assert.False(Util.IsHaUrl("ftp://192.168.1.5", out u));
    }

    [Theory]
    [InlineData("localhost", true)]
    [InlineData("homeassistant.local", true)]
    [InlineData("homeassistant", true)]
    [InlineData("127.0.0.1", true)]
    [InlineData("10.1.2.3", true)]
    [InlineData("172.31.0.1", true)]
    [InlineData("172.32.0.1", false)]
    [InlineData("192.168.1.50", true)]
    [InlineData("169.254.3.4", true)]
    [InlineData("[::1]", true)]
    [InlineData("fe80::1", true)]
    [InlineData("fd00::5", true)]
    [InlineData("2001:db8::1", false)]
    [InlineData("8.8.8.8", false)]
    [InlineData("kunde1.ddns.example", false)]
    public void LocalHostsAreTheHomeNetwork(string host, bool local)
    {
        Assert.Equal(local, Util.IsLocalHost(host));
    }

    [Fact]
    public void TimesAreShownLocalAndEmptyStaysEmpty()
    {
        DateTime utc = new DateTime(2026, 3, 1, 12, 30, 0, DateTimeKind.Utc);
        // The expected text is built with ToLocalTime, so the test passes in any time zone.
        Assert.Equal(utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"), Util.Display("2026-03-01T12:30:00Z"));
        Assert.Equal(utc.ToLocalTime().ToString("dd.MM.yyyy"), Util.DisplayDate("2026-03-01T12:30:00+00:00"));
        Assert.Equal("", Util.Display(""));
    }
}
