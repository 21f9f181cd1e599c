/*
 * Runs a per-user agent that reports user activity and machine statistics to a portal whose base
 * URL is read from the registry. Main may hide the console, then starts two endless loops. One
 * checks idle time every minute and posts an event only when the user moves into or out of idle;
 * on entering idle it can also restart two named services. The other gathers CPU, memory, disk,
 * uptime and OS figures and posts them at an interval set in the registry. The idle loop and the
 * exit handler share the static idle state, so the exit handler can close an idle stretch that is
 * still open.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using System.Diagnostics;
using System.ServiceProcess;
using System.Management;
using System.IO;

namespace WsmAgent;
class Program
{
    /// <summary>
    /// Value passed to ShowWindow to hide the console window.
    /// </summary>
    private const int SW_HIDE = 0;

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetConsoleWindow();
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    /// <summary>
    /// Fills LASTINPUTINFO with the tick count of the session's last keyboard or mouse input, which
    /// GetIdleTimeInMinutes compares with the current tick count.
    /// </summary>
    [DllImport("User32.dll")]
    static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    /// <summary>
    /// Idle minutes seen on the previous activity poll, kept as text. When input resumes it still
    /// holds the last idle reading, so a poll at 37 minutes followed by one at 0 posts "Activity
    /// Resumed after 37 minutes".
    /// </summary>
    static string storeIdleTime = "0";
    /// <summary>
    /// Copy of storeIdleTime taken just before a resume message is built.
    /// </summary>
    static string storeIdleTimeBeforeActivity = "0";

    /// <summary>
    /// Layout matches the Win32 structure, and cbSize must be set to its size before the call.
    /// </summary>
    struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }
    /// <summary>
    /// True while an idle stretch has already been reported. This means "Idle detected" is posted
    /// once per stretch, and a resume message is posted only after one.
    /// </summary>
    static bool statusLogged = false;
    /// <summary>
    /// Read again from the registry on every activity poll. When true, the first poll of each idle
    /// stretch restarts the two services.
    /// </summary>
    static bool disconnectOnIdle = false;
    static async Task Main(string[] args)
    {
        Console.CancelKeyPress += OnExit;
        AppDomain.CurrentDomain.ProcessExit += OnExit;

        var wind = GetConsoleWindow();
        // A missing Visible value counts as "true", so the console stays shown unless the value is
        // "false" or the "hide" argument is given. A value that is not a boolean string makes
        // bool.Parse throw before the loops start.
        if (!bool.Parse((string)(Registry.GetValue("HKEY_USERS\\.DEFAULT\\SOFTWARE\\Dorlafen", "Visible", null) ?? "true")) || args.Contains("hide"))
        {
            ShowWindow(wind, SW_HIDE);
        }

        WriteToFile($"{DateTime.Now} - WsmAgent has been started");
        WriteToFile($"{DateTime.Now} - User logged on");

        // Only logged here; each post reads Portal again, so a registry change takes effect on the
        // next post.
        var portalUrl = (string)Registry.GetValue("HKEY_USERS\\.DEFAULT\\SOFTWARE\\Dorlafen", "Portal", null);
        WriteToFile($"{DateTime.Now} - Configured API Server: {portalUrl}");

        // Neither loop returns, so awaiting WhenAll keeps the process running until it is ended
        // and OnExit runs.
        var activityMonitorTask = RunActivityMonitorAsync();
        var systemStatsTask = RunSystemStatsAsync();

        await Task.WhenAll(activityMonitorTask, systemStatsTask);
    }


    /// <summary>
    /// One client is shared by all posts; the 10-second timeout makes a slow portal fail the post,
    /// which is then logged.
    /// </summary>
    private static HttpClient httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Neither event waits for an async handler, so this one blocks on each post until it has
    /// finished, and the posts and log lines are done before the process ends.
    /// </summary>
    private static void OnExit(object sender, EventArgs e)
    {
        // Log exit to server
        Console.WriteLine("Application is closing, sending activity...");
        try
        {
            int idleThresholdMinutes = 15;
            int idleMinutes = GetIdleTimeInMinutes();
            // A missing value keeps 15. The cast needs a DWORD value, and any throw jumps to the
            // catch without posting the logoff.
            idleThresholdMinutes = (int)(Registry.GetValue("HKEY_USERS\\.DEFAULT\\SOFTWARE\\Dorlafen", "IdleMinutes", null) ?? idleThresholdMinutes);
            // Closes an idle stretch still open at exit, using the idle minutes from the last poll
            // rather than the current reading.
            if (idleMinutes >= idleThresholdMinutes)
            {
                storeIdleTimeBeforeActivity = storeIdleTime;
                LogActivityAsync("Activity Resumed after " + storeIdleTimeBeforeActivity + " minutes").Wait();
            }
            LogActivityAsync("User Logoff").Wait();
            WriteToFile($"{DateTime.Now} - Service stopped");
            WriteToFile($"{DateTime.Now} - User logged off");
        }
        catch(Exception)
        {
            WriteToFile($"{DateTime.Now} - Error closing application");
        }
    }

    /// <summary>
    /// The delay starts after the post finishes, so each cycle takes one minute plus the time the
    /// post takes.
    /// </summary>
    private static async Task RunActivityMonitorAsync()
    {
        while (true)
        {
            try
            {
                await PostActivityAsync();
            }
            catch (Exception ex)
            {
                WriteToFile($"{DateTime.Now} - Activity monitor has an error: {ex.Message}");
            }

            await Task.Delay(TimeSpan.FromMinutes(1));
        }
    }

    /// <summary>
    /// Each pass spends about five seconds sampling the CPU before posting. It then waits the
    /// number of minutes in the Frequency registry value, or 5 when that value is absent.
    /// </summary>
    private static async Task RunSystemStatsAsync()
    {
        while (true)
        {
            try
            {
                var stats = await GetWorkSpaceStats();
                await SendSystemStatsAsync(stats);
            }
            catch (Exception ex)
            {
                WriteToFile($"{DateTime.Now} - System Stats monitor has an error: {ex.Message}");
            }

            // Default 5
            await Task.Delay(TimeSpan.FromMinutes((int)(Registry.GetValue("HKEY_USERS\\.DEFAULT\\SOFTWARE\\Dorlafen", "Frequency", null) ?? 5)));
        }
    }

    /// <summary>
    /// Compares current idle minutes with the threshold and acts only when the state changes.
    /// Crossing into idle posts once and may restart the services; leaving idle posts the previous
    /// reading as the length of the idle stretch.
    /// </summary>
    private static async Task PostActivityAsync()
    {
        // Idle threshold
        int idleThresholdMinutes = 15;

        // Check current idle time
        int idleMinutes = GetIdleTimeInMinutes();

        try
        {
            // If this read or cast throws, the threshold stays at 15 and the disconnect flag keeps
            // its value from the last poll.
            idleThresholdMinutes = (int)(Registry.GetValue("HKEY_USERS\\.DEFAULT\\SOFTWARE\\Dorlafen", "IdleMinutes", null) ?? idleThresholdMinutes);
            // Only the exact string "true" turns this on; any other value, or no value, turns it
            // off.
            disconnectOnIdle = (string)Registry.GetValue("HKEY_USERS\\.DEFAULT\\SOFTWARE\\Dorlafen", "DisconnectOnIdle", null) == "true";
        } catch
        {
            WriteToFile($"{DateTime.Now} - Error fetching idle threshold or disconnect flag from registry");
        }


        // Check if user is inactive
        if (idleMinutes >= idleThresholdMinutes)
        {
            if (!statusLogged)
            {
                await LogActivityAsync("Idle detected");

                // Disconnect logic for Teradici and DCV
                if (disconnectOnIdle)
                {
                    // Each restart is tried separately, and a failure is only logged, so the
                    // second service is still tried.
                    await RestartServiceAsync("PCoIPAgent");
                    await RestartServiceAsync("dcvserver");
                }
            }

            // Set even when the post failed, because LogActivityAsync swallows errors, so the idle
            // event is not retried during this stretch.
            statusLogged = true;
        } else
        {
            if (statusLogged)
            {
                storeIdleTimeBeforeActivity = storeIdleTime;
                await LogActivityAsync("Activity Resumed after " + storeIdleTimeBeforeActivity + " minutes");
            }
            statusLogged = false;
        }

        // Saved after the comparison so that the next poll can report how long the idle stretch
        // lasted.
        storeIdleTime = idleMinutes.ToString();
    }

    /// <summary>
    /// Builds one snapshot: memory in megabytes, disk in decimal megabytes and uptime in whole
    /// hours.
    /// </summary>
    private static async Task<WorkSpaceStat> GetWorkSpaceStats()
    {
        int processorInUse = await GetProcessorInUse();
        var memInfo = GetMemoryInfo();
        VolumeData volumeData = GetVolumeData();

        return new WorkSpaceStat
        {
            ComputeTypeName = Environment.MachineName,
            Username = Environment.UserDomainName + "\\" + Environment.UserName,
            ProcessorCount = Environment.ProcessorCount,
            ProcessorInUse = processorInUse,
            PhysicalMemory = (long)memInfo.PhysicalMemory,
            AvailablePhysicalMemory = (long)memInfo.AvailablePhysicalMemory,
            VirtualMemory = (long)memInfo.VirtualMemory,
            AvailableVirtualMemory = (long)memInfo.AvailableVirtualMemory,
            MemoryInUse = memInfo.MemoryInUse,
            RootTotal = volumeData.RootTotal,
            RootAvailable = volumeData.RootAvailable,
            UserTotal = volumeData.UserTotal,
            UserAvailable = volumeData.UserAvailable,
            Uptime = GetSystemUptimeHours(),
            OsVersion = GetOsVersion()
        };
    }

    /// <summary>
    /// Maps the registry product name to a version label. A name containing 2016, 2019, 2022 or
    /// Windows 10 gives "10", and any other name gives "7".
    /// </summary>
    private static string GetOsVersion() {
        using var key = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows NT\\CurrentVersion");
        var osName = (string)key.GetValue("productName");
        if (osName.Contains("2022"))
        {
            osName = "10";
        }
        else if (osName.Contains("2019"))
        {
            osName = "10";
        } 
        else if (osName.Contains("2016")) { 
            osName = "10";
        }
        else if (osName.Contains("Windows 10"))
        {
            osName = "10";
        }
        else
        {
            osName = "7";
        }
        return osName;
    }

    /// <summary>
    /// Treats drive C: as the root volume and D: as the user volume. An absent drive leaves its
    /// total at 0 and its available space at 1.
    /// </summary>
    private static VolumeData GetVolumeData()
    {
        DriveInfo[] allDrives = DriveInfo.GetDrives();

        long RootTotal = 0;
        long RootAvailable = 1;
        long UserTotal = 0;
        long UserAvailable = 1;

        foreach (DriveInfo d in allDrives)
        {
            if (d.Name == "C:\\")
            {
                // Decimal megabytes: 128,000,000,000 bytes gives 128000.
                RootTotal = d.TotalSize / 1000000;
                RootAvailable = d.AvailableFreeSpace / 1000000;
            }
            if (d.Name == "D:\\")
            {
                UserTotal = d.TotalSize / 1000000;
                UserAvailable = d.AvailableFreeSpace / 1000000;
            }
        }

        return new VolumeData
        {
            RootTotal = RootTotal,
            RootAvailable = RootAvailable,
            UserTotal = UserTotal,
            UserAvailable = UserAvailable
        };
    }

    /// <summary>
    /// The first NextValue of a new counter returns 0 and only starts the measurement. The loop
    /// then adds ten readings taken half a second apart and averages them; for example, readings
    /// summing to 235 give 23.
    /// </summary>
    static async Task<int> GetProcessorInUse()
    {
        using PerformanceCounter total_cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total");
        float tcpu = total_cpu.NextValue();

        for (int i = 0; i < 10; i++) // replace 10 with whatever times you want to repeat for more accurate results.
        {
            await Task.Delay(500);
            tcpu += total_cpu.NextValue();
        }
        tcpu = tcpu / 10;
        return (int)tcpu;
    }

    /// <summary>
    /// Mirrors the Linux sysinfo struct so that libc can fill it; its memory counts are in units of
    /// mem_unit bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SysinfoStr
    {
        public long uptime;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public ulong[] loads;
        public ulong totalram;
        public ulong freeram;
        public ulong sharedram;
        public ulong bufferram;
        public ulong totalswap;
        public ulong freeswap;
        public ushort procs;
        public ulong totalhigh;
        public ulong freehigh;
        public uint mem_unit;
    }

    [DllImport("libc.so.6", EntryPoint = "sysinfo")]
    private static extern int Sysinfo(ref SysinfoStr info);

    /// <summary>
    /// Unsigned subtraction keeps the difference correct after the 32-bit tick count wraps. For
    /// example, TickCount 1,260,000 and dwTime 60,000 give 1,200,000 ms, which is 20 minutes.
    /// </summary>
    static int GetIdleTimeInMinutes()
    {
        LASTINPUTINFO lastInputInfo = new LASTINPUTINFO();
        lastInputInfo.cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO));

        GetLastInputInfo(ref lastInputInfo);

        return (int)(((uint)Environment.TickCount - lastInputInfo.dwTime) / 60000);
    }

    /// <summary>
    /// Milliseconds since boot, rounded to the nearest hour with ties going to the even number, so
    /// 9,000,000 ms is 2.5 hours and gives 2.
    /// </summary>
    static double GetSystemUptimeHours()
    {
        return Math.Round(TimeSpan.FromMilliseconds(Environment.TickCount64).TotalHours);
    }

    /// <summary>
    /// Posts one named event with machine, user and local time. Failures, including a missing
    /// Portal value, are logged and not rethrown, so callers carry on as if the post had worked.
    /// </summary>
    private static async Task LogActivityAsync(string activity)
    {
        try
        {
            var portalUrl = (string)Registry.GetValue("HKEY_USERS\\.DEFAULT\\SOFTWARE\\Dorlafen", "Portal", null);
            var jsonData = JsonSerializer.Serialize(new
            {
                computeTypeName = Environment.MachineName,
                username = Environment.UserDomainName + "\\" + Environment.UserName,
                activity = activity,
                dateStamp = DateTime.Now
            });

            var uri = new Uri(portalUrl + "/api/stats/postActivity");
            WriteToFile($"{DateTime.Now} - Activity updated via: {uri}");

            var response = await httpClient.PostAsync(uri, new StringContent(jsonData, System.Text.Encoding.UTF8, "application/json"));
            // Turns a non-success status into an exception so that it is logged like a network
            // failure.
            response.EnsureSuccessStatusCode();

        }
        catch (Exception ex)
        {
            WriteToFile($"{DateTime.Now} - Error posting activity: {ex.Message}");
        }
    }

    /// <summary>
    /// Restarts the service only if it is running and leaves a stopped one alone. A service that
    /// does not exist throws when its status is read, and that is logged.
    /// </summary>
    private static async Task RestartServiceAsync(string serviceName)
    {
        try
        {
            using var service = new ServiceController(serviceName);
            if (service.Status == ServiceControllerStatus.Running)
            {
                service.Stop();
                // Stop() does not wait for the service to finish stopping, so Start() waits until it
                // has stopped; one that takes over 30 seconds is logged as a failed restart.
                await Task.Run(() => service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)));
                service.Start();
                WriteToFile($"{DateTime.Now} - {serviceName} restarted successfully");
            }
        }
        catch (Exception ex)
        {
            WriteToFile($"{DateTime.Now} - Failed to restart {serviceName}: {ex.Message}");
        }
    }

    /// <summary>
    /// Uses the same portal base and error handling as LogActivityAsync. The body is the whole
    /// snapshot serialized with default options, so the JSON keys keep the property names.
    /// </summary>
    private static async Task SendSystemStatsAsync(WorkSpaceStat stat)
    {
        try
        {
            var portalUrl = (string)Registry.GetValue("HKEY_USERS\\.DEFAULT\\SOFTWARE\\Dorlafen", "Portal", null);
            var jsonData = JsonSerializer.Serialize(stat);
            var response = await httpClient.PostAsync(new Uri(portalUrl + "/api/stats/post"), new StringContent(jsonData, System.Text.Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            WriteToFile($"{DateTime.Now} - Error sending stat: {ex.Message}");
        }
    }

    /// <summary>
    /// Appends to a per-user log under local application data, creating the folder on each call if
    /// needed.
    /// </summary>
    static void WriteToFile(string message)
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dorlafen", "ServiceLog.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.AppendAllText(path, message + Environment.NewLine);
    }

    /// <summary>
    /// Chooses the memory source by platform; any other platform throws, and the stats loop logs
    /// that.
    /// </summary>
    public static MemoryInfo GetMemoryInfo()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return GetWindowsMemoryInfo();
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return GetUnixMemoryInfo();
        }
        else
        {
            throw new PlatformNotSupportedException("Unsupported operating system.");
        }
    }

    /// <summary>
    /// WMI gives these sizes in kilobytes, and dividing by 1024 turns them into megabytes. Only the
    /// first result is used, and no result returns all zeros.
    /// </summary>
    private static MemoryInfo GetWindowsMemoryInfo()
    {
        using (var searcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize, FreePhysicalMemory, TotalVirtualMemorySize, FreeVirtualMemory FROM Win32_OperatingSystem"))
        {
            foreach (var obj in searcher.Get())
            {
                ulong TotalVisibleMemorySize = ((ulong)obj["TotalVisibleMemorySize"] / 1024);
                ulong FreePhysicalMemory = ((ulong)obj["FreePhysicalMemory"] / 1024);
                ulong TotalVirtualMemorySize = ((ulong)obj["TotalVirtualMemorySize"] / 1024);
                ulong FreeVirtualMemory = ((ulong)obj["FreeVirtualMemory"] / 1024);

                // Percent of physical memory in use: 16384 MB total with 4096 free gives (1 −
                // 0.25) × 100 = 75.
                return new MemoryInfo
                {
                    PhysicalMemory = TotalVisibleMemorySize,
                    AvailablePhysicalMemory = FreePhysicalMemory,
                    VirtualMemory = TotalVirtualMemorySize,
                    AvailableVirtualMemory = FreeVirtualMemory,
                    MemoryInUse = (int)(((1.0 - (double)FreePhysicalMemory / TotalVisibleMemorySize)) * 100.0)
                };
            }
        }
        return new MemoryInfo();
    }

    /// <summary>
    /// Multiplies each count by mem_unit to get bytes, then divides twice by 1024 to get megabytes.
    /// A nonzero return from sysinfo gives all zeros.
    /// </summary>
    private static MemoryInfo GetUnixMemoryInfo()
    {
        SysinfoStr sysinfo = new();

        if (Sysinfo(ref sysinfo) == 0)
        {
            ulong totalRam = sysinfo.totalram * sysinfo.mem_unit / 1024 / 1024 ;
            ulong freeRam = sysinfo.freeram * sysinfo.mem_unit / 1024 / 1024 ;
            ulong totalSwap = sysinfo.totalswap * sysinfo.mem_unit / 1024 / 1024 ;
            ulong freeSwap = sysinfo.freeswap * sysinfo.mem_unit / 1024 / 1024;

            return new MemoryInfo
            {
                PhysicalMemory = totalRam,
                AvailablePhysicalMemory = freeRam,
                VirtualMemory = totalSwap,
                AvailableVirtualMemory = freeSwap,
                MemoryInUse = (int)(((1.0 - (double)freeRam / totalRam)) * 100.0)
            };
        }

        return new MemoryInfo();

    }
}

/// <summary>
/// Body of the stats post, filled by GetWorkSpaceStats from the memory, volume, CPU, uptime and OS
/// helpers.
/// </summary>
public class WorkSpaceStat
{
    public string ComputeTypeName { get; set; }
    public string Username { get; set; }
    public int ProcessorCount { get; set; }
    public int ProcessorInUse { get; set; }
    public long PhysicalMemory { get; set; }
    public long AvailablePhysicalMemory { get; set; }
    public long VirtualMemory { get; set; }
    public long AvailableVirtualMemory { get; set; }
    public int MemoryInUse { get; set; }
    public long RootTotal { get; set; }
    public long RootAvailable { get; set; }
    public long UserTotal { get; set; }
    public long UserAvailable { get; set; }
    public double Uptime { get; set; }
    public string OsVersion { get; set; }   
}

/// <summary>
/// Drive sizes in decimal megabytes, as computed by GetVolumeData.
/// </summary>
public class VolumeData
{
    public long RootTotal { get; set; }
    public long RootAvailable { get; set; }
    public long UserTotal { get; set; }
    public long UserAvailable { get; set; }
}

/// <summary>
/// Sizes are in megabytes. The virtual fields hold total and free virtual memory on Windows and
/// swap on Linux; MemoryInUse is the percent of physical memory in use.
/// </summary>
public class MemoryInfo
{
    public ulong PhysicalMemory { get; set; }
    public ulong AvailablePhysicalMemory { get; set; }
    public ulong VirtualMemory { get; set; }
    public ulong AvailableVirtualMemory { get; set; }
    public int MemoryInUse { get; set; }
}
