/*
 * Provides what the test classes share: each AgentHarness makes a temporary folder, points
 * REGISTRY_FILE and XDG_DATA_HOME into it, and serves a portal on a free loopback port whose Serve
 * loop records each post. Tests write registry contents, read the log and activities, and call
 * Program's private static methods by name; Dispose stops the listener and deletes the folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using Xunit;

// Program's static state and the REGISTRY_FILE variable are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WSMAgent.Tests;

/// <summary>
/// A temporary folder for the registry file and the log, and a portal played by an HttpListener
/// on 127.0.0.1 that records each body it receives.
/// </summary>
public class AgentHarness : IDisposable
{
    public static readonly Type ProgramType = typeof(WsmAgent.WorkSpaceStat).Assembly.GetType("WsmAgent.Program");

    public readonly string Folder = Directory.CreateTempSubdirectory("wsmagent").FullName;
    public readonly string Url;
    public readonly List<(string Path, JsonElement Body)> Posts = new();
    private readonly HttpListener _listener = new();

    public AgentHarness()
    {
        // Port 0 lets the system pick a free port, which is read back and released so the
        // HttpListener can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Serve();

        Environment.SetEnvironmentVariable("REGISTRY_FILE", Path.Combine(Folder, "registry.reg"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        // Program's static statusLogged is reset because static state carries over from earlier
        // tests in this process.
        ProgramType.GetField("statusLogged", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
    }

    public string Log
    {
        get
        {
            // Folder is XDG_DATA_HOME, so the agent's log is expected at Dorlafen/ServiceLog.txt
            // under it; an empty string means no log yet.
            var path = Path.Combine(Folder, "Dorlafen", "ServiceLog.txt");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }
    }

    public List<string> Activities()
    {
        // Posts is locked because Serve adds to it from another thread; activities come back in
        // arrival order.
        lock (Posts) return Posts.Where(p => p.Path == "/api/stats/postActivity").Select(p => p.Body.GetProperty("activity").GetString()).ToList();
    }

    /// <summary>
    /// Writes the registry file: the Dorlafen values, then any further keys.
    /// </summary>
    public void Registry(string dorlafen, string moreKeys = "")
    {
        // The registry stub rereads this file on each call, so rewriting it changes what the next
        // call sees.
        File.WriteAllText(Environment.GetEnvironmentVariable("REGISTRY_FILE"),
            $"Windows Registry Editor Version 5.00\n\n[HKEY_USERS\\.DEFAULT\\SOFTWARE\\Dorlafen]\n{dorlafen}\n\n{moreKeys}\n");
    }

    public static object Call(string method, params object[] args) =>
        ProgramType.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

    private async Task Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            using (var reader = new StreamReader(context.Request.InputStream))
            {
                // Clone keeps the element usable apart from its JsonDocument.
                var body = JsonDocument.Parse(await reader.ReadToEndAsync()).RootElement.Clone();
                lock (Posts) Posts.Add((context.Request.Url.AbsolutePath, body));
            }
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Close();
        Directory.Delete(Folder, true);
    }
}
