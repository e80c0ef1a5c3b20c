/*
 * Checks that a saved Config loads back unchanged and that SetupInfoForm opens on a tab whose text
 * boxes show the update URL, host name and password taken from a Config.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SolteVan;
using Xunit;

/// <summary>
/// Tests in one xUnit collection never run in parallel, so sharing it with InstallerTests keeps
/// their changes to the data folder apart.
/// </summary>
[Collection("data folder")]
public class ConfigTests
{
    [Fact]
    public void SavedConfigLoadsTheSame()
    {
        using (new KeptDataFolder())
        {
            Assert.Equal("https://ddns-service.example:8443", Config.Load().Server);
            // The password mixes '=', a space and non-ASCII letters, so the equality check below
            // fails if saving or loading alters any of them.
            var c = new Config { Hostname = "kunde1.ddns.example", Username = "kunde1.ddns.example",
                Password = "a=b Grüße ÄÖÜß=", Mode = "router", CertEnabled = true, HaUrl = "http://127.0.0.1:8123" };
            c.Save();
            Config d = Config.Load();
            Assert.Equal(c.Password, d.Password);
            Assert.Equal("router", d.Mode);
            Assert.True(d.CertEnabled);
            Assert.False(d.CertStore);
            Assert.Equal(c.HaUrl, d.HaUrl);
            Assert.True(d.IsComplete);
        }
    }

    [Fact]
    public void SetupInfoShowsTheRouterSettingsOfTheConfig()
    {
        var c = new Config { Server = "https://localhost:8443/", Hostname = "kunde1.ddns.example",
            Username = "kunde1.ddns.example", Password = "geheim12345" };
        using (var f = new SetupInfoForm(c, 3))
        {
            TabControl tabs = f.Controls.OfType<TabControl>().Single();
            Assert.Equal("FRITZ!Box", tabs.SelectedTab.Text);
            var values = tabs.SelectedTab.Controls.OfType<TextBox>().Select(b => b.Text).ToList();
            Assert.Contains("https://localhost:8443/nic/update?hostname=<domain>&myip=<ipaddr>,<ip6addr>&user=<username>&password=<pass>", values);
            Assert.Contains("kunde1.ddns.example", values);
            Assert.Contains("geheim12345", values);
        }
    }
}
