/*
 * Runs the agent two ways: AgentRun starts the built WSMAgent.dll once as a child process for
 * AgentProcessTests, which check its log, standard error and posts, while ProgramTests invokes
 * Program's private static methods in this process. Both use the registry file and portal listener
 * of their AgentHarness, and tests rewrite that file between calls.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace WSMAgent.Tests;

/// <summary>
/// One run of the agent as a process, hidden, idle from the start and asked to restart the
/// services, one of which takes six seconds to stop, until it has restarted them and posted its
/// stats.
/// </summary>
public sealed class AgentRun : AgentHarness
{
    public readonly string Errors;

    public AgentRun()
    {
        // IdleMinutes 0 makes the agent idle at once, and StopMilliseconds 0x1770 keeps PCoIPAgent
        // stop-pending for 6000 ms; dcvserver gets no key, so it counts as not installed.
        Registry($"\"Portal\"=\"{Url}\"\n\"Visible\"=\"false\"\n\"IdleMinutes\"=dword:00000000\n\"DisconnectOnIdle\"=\"true\"",
            "[HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion]\n\"ProductName\"=\"Windows Server 2019 Standard\"\n\n" +
            "[HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\PCoIPAgent]\n\"Start\"=dword:00000002\n\"StopMilliseconds\"=dword:00001770");
        // The child inherits this process's environment, including the REGISTRY_FILE and
        // XDG_DATA_HOME that the base constructor has already set.
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "WSMAgent.dll")) { RedirectStandardError = true, RedirectStandardOutput = true };
        start.Environment.Remove("DISPLAY");
        using var agent = Process.Start(start);
        var errors = agent.StandardError.ReadToEndAsync();
        // Waits at most 300 × 100 ms, 30 seconds, for the log to mention dcvserver and for a stats
        // post to arrive, then kills the agent either way.
        for (var waited = 0; waited < 300 && !(Log.Contains("dcvserver") && Posts.Any(p => p.Path == "/api/stats/post")); waited++)
        {
            Thread.Sleep(100);
        }
        agent.Kill();
        agent.WaitForExit();
        Errors = errors.Result;
    }
}

/// <summary>
/// xUnit builds one AgentRun for both facts and disposes it after them.
/// </summary>
public class AgentProcessTests : IClassFixture<AgentRun>
{
    private readonly AgentRun _run;

    public AgentProcessTests(AgentRun run) { _run = run; }

    [Fact]
    public void StartIdleAndServices()
    {
        Assert.Contains("WsmAgent has been started", _run.Log);
        Assert.Contains($"Configured API Server: {_run.Url}", _run.Log);
        Assert.Contains("console window hidden", _run.Errors);
        var idle = Assert.Single(_run.Posts, p => p.Path == "/api/stats/postActivity").Body;
        Assert.Equal("Idle detected", idle.GetProperty("activity").GetString());
        Assert.Equal(Environment.MachineName, idle.GetProperty("computeTypeName").GetString());
        Assert.Contains("PCoIPAgent restarted successfully", _run.Log);
        Assert.Contains("Failed to restart dcvserver", _run.Log);
    }

    [Fact]
    public void SystemStats()
    {
        var stats = Assert.Single(_run.Posts, p => p.Path == "/api/stats/post").Body;
        Assert.Equal("10", stats.GetProperty("OsVersion").GetString());
        Assert.Equal(Environment.ProcessorCount, stats.GetProperty("ProcessorCount").GetInt32());
        var memTotalKb = long.Parse(Regex.Match(File.ReadAllText("/proc/meminfo"), @"MemTotal:\s+(\d+)").Groups[1].Value);
        // PhysicalMemory is in MiB: a MemTotal of 16318712 kB is expected as 15936.
        Assert.Equal(memTotalKb / 1024, stats.GetProperty("PhysicalMemory").GetInt64());
        Assert.InRange(stats.GetProperty("MemoryInUse").GetInt32(), 0, 100);
    }
}

public class ProgramTests : AgentHarness
{
    /// <summary>
    /// The method is invoked by name and its result cast to Task so it can be awaited.
    /// </summary>
    private Task Poll() => (Task)Call("PostActivityAsync");

    [Fact]
    public async Task IdleOncePerSpanThenActivityResumed()
    {
        Registry($"\"Portal\"=\"{Url}\"\n\"IdleMinutes\"=dword:00000000");
        await Poll();
        // A second poll while still idle posts nothing, which the count of 2 below checks.
        await Poll();
        // 0xffff minutes ends the idle state, so the next poll reports resumed activity.
        Registry($"\"Portal\"=\"{Url}\"\n\"IdleMinutes\"=dword:0000ffff");
        await Poll();

        Assert.Equal(2, Activities().Count);
        Assert.Equal("Idle detected", Activities()[0]);
        Assert.Matches(@"^Activity Resumed after \d+ minutes$", Activities()[1]);
    }

    [Fact]
    public async Task ExitWhileIdle()
    {
        Registry($"\"Portal\"=\"{Url}\"\n\"IdleMinutes\"=dword:00000000");
        await Poll();
        // Called as an event handler with a null sender; while idle it posts the resume before the
        // logoff.
        Call("OnExit", null, EventArgs.Empty);

        Assert.Equal(3, Activities().Count);
        Assert.Matches(@"^Activity Resumed after \d+ minutes$", Activities()[1]);
        Assert.Equal("User Logoff", Activities()[2]);
        Assert.Matches("Service stopped\\r?\\n.* - User logged off", Log);
    }

    [Fact]
    public async Task IdlePollWithoutPortalLogsTheError()
    {
        Registry("\"IdleMinutes\"=dword:00000000");
        await Poll();
        Assert.Contains("Error posting activity", Log);
    }

    [Fact]
    public async Task DisconnectOnIdleOtherThanLowercaseTrueRestartsNothing()
    {
        // "True" differs from the lowercase "true" used by AgentRun, so even with PCoIPAgent
        // installed only the idle post is made.
        Registry($"\"Portal\"=\"{Url}\"\n\"IdleMinutes\"=dword:00000000\n\"DisconnectOnIdle\"=\"True\"",
            "[HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\PCoIPAgent]\n\"Start\"=dword:00000002");
        await Poll();
        Assert.Equal(["Idle detected"], Activities());
        Assert.DoesNotContain("restart", Log);
    }

    [Fact]
    public void OsVersionMapping()
    {
        var expected = new Dictionary<string, string>
        {
            ["Windows Server 2022 Datacenter"] = "10",
            ["Windows Server 2019 Standard"] = "10",
            ["Windows Server 2016 Datacenter"] = "10",
            ["Windows 10 Enterprise"] = "10",
            ["Windows Server 2012 R2 Standard"] = "7",
        };
        foreach (var (product, version) in expected)
        {
            // Each round writes a fresh file with an empty Dorlafen key, so only ProductName
            // differs between rounds.
            Registry("", $"[HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion]\n\"ProductName\"=\"{product}\"");
            Assert.Equal(version, Call("GetOsVersion"));
        }
    }
}
