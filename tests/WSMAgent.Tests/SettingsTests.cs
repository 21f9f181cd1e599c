/*
 * Checks AgentSettingsProvider.Load and RegistryHelper.HKLM_GetString against registry files
 * written by the harness, recording every log line so a test can assert on both the values and
 * what was logged. Each Load builds a new provider, so it reads the file as it is at that moment.
 */
using WSMAgent.Helpers;
using WSMAgent.Infrastructure.Configuration;
using WSMAgent.Infrastructure.Logging;
using Xunit;

namespace WSMAgent.Tests;

public class SettingsTests : AgentHarness
{
    /// <summary>
    /// Prefixes each line with its level so assertions match both level and message; the exception
    /// is not kept.
    /// </summary>
    private sealed class RecordingLogger : ILogger
    {
        public readonly List<string> Lines = new();
        public void Info(string message) => Lines.Add("info " + message);
        public void Error(string message, Exception ex = null) => Lines.Add("error " + message);
    }

    private readonly RecordingLogger _logger = new();

    private AgentSettings Load() => new AgentSettingsProvider(_logger).Load();

    [Fact]
    public void LoadReadsTheRegistryValues()
    {
        // 0x1f40 is 8000 ms, and DisconnectOnIdle "TRUE" still loads as true.
        Registry("\"Portal\"=\"http://portal.test\"\n\"IdleMinutes\"=dword:00000007\n\"DisconnectOnIdle\"=\"TRUE\"\n\"Visible\"=\"true\"\n" +
                 "\"Frequency\"=dword:00000003\n\"RunElevated\"=\"true\"\n\"LiveHubUrl\"=\"http://portal.test/hub\"\n" +
                 "\"LiveBroadcastEnabled\"=\"true\"\n\"LiveBroadcastFrequencyMs\"=dword:00001f40");
        var settings = Load();

        Assert.Equal("http://portal.test", settings.PortalBaseUrl);
        Assert.Equal(7, settings.IdleMinutes);
        Assert.True(settings.DisconnectOnIdle);
        Assert.True(settings.Visible);
        Assert.Equal(3, settings.StatsFrequencyMinutes);
        Assert.True(settings.RunElevated);
        Assert.Equal("http://portal.test/hub", settings.LiveHubUrl);
        Assert.True(settings.LiveBroadcastEnabled);
        Assert.Equal(8000, settings.LiveBroadcastFrequencyMs);
        // With every value present, Load logs nothing.
        Assert.Empty(_logger.Lines);
    }

    [Fact]
    public void LoadFallsBackAndClamps()
    {
        // Zero minutes fall back to 15 and 5, and 0x64, which is 100 ms, is raised to 500.
        Registry("\"IdleMinutes\"=dword:00000000\n\"Frequency\"=dword:00000000\n\"LiveBroadcastFrequencyMs\"=dword:00000064\n\"Visible\"=\"FALSE\"");
        var settings = Load();
        Assert.Equal(15, settings.IdleMinutes);
        Assert.Equal(5, settings.StatsFrequencyMinutes);
        Assert.Equal(500, settings.LiveBroadcastFrequencyMs);
        Assert.False(settings.Visible);

        // A string where a dword is expected is logged as an error, and IdleMinutes falls back to
        // 15.
        Registry("\"IdleMinutes\"=\"30\"");
        Assert.Equal(15, Load().IdleMinutes);
        Assert.Contains("error Failed to read 'IdleMinutes' from registry.", _logger.Lines);

        // Without the file the registry is empty, so every setting takes its default and the
        // missing Portal is logged as info.
        File.Delete(Environment.GetEnvironmentVariable("REGISTRY_FILE"));
        settings = Load();
        Assert.Null(settings.PortalBaseUrl);
        Assert.Equal(15, settings.IdleMinutes);
        Assert.False(settings.DisconnectOnIdle);
        Assert.True(settings.Visible);
        Assert.Equal(5, settings.StatsFrequencyMinutes);
        Assert.Equal(5000, settings.LiveBroadcastFrequencyMs);
        Assert.Contains("info Registry key 'Portal' not found or empty.", _logger.Lines);
    }

    [Fact]
    public void RegistryHelperGetsMachineStrings()
    {
        Registry("", "[HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion]\n\"ProductName\"=\"Windows 10 Pro\"");
        // An existing value gives its string, a missing value in an existing key gives null, and a
        // missing key gives an empty string.
        Assert.Equal("Windows 10 Pro", RegistryHelper.HKLM_GetString("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName"));
        Assert.Null(RegistryHelper.HKLM_GetString("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "EditionID"));
        Assert.Equal(string.Empty, RegistryHelper.HKLM_GetString("SOFTWARE\\Missing", "ProductName"));
    }
}
