// Stand-in for the Windows host: replaces the Windows registry (Microsoft.Win32.Registry) on
// platforms other than Windows. Its content is the registry export file (.reg) that the
// environment variable REGISTRY_FILE names, read anew on each call; no variable or no file is an
// empty registry. Key and value names compare case-insensitively, as on Windows.
using System.Text;

namespace Microsoft.Win32
{
    public static class Registry
    {
        public static readonly RegistryKey LocalMachine = new("HKEY_LOCAL_MACHINE");

        /// <summary>
        /// Null for a missing key, defaultValue for a missing value; a dword comes back as a
        /// boxed int, a string as a string.
        /// </summary>
        public static object GetValue(string keyName, string valueName, object defaultValue)
        {
            var values = ReadKey(keyName);
            if (values == null) return null;
            return values.TryGetValue(valueName ?? "", out var value) ? value : defaultValue;
        }

        /// <summary>
        /// The values of one key, or null when the file has no such key.
        /// </summary>
        internal static Dictionary<string, object> ReadKey(string keyName)
        {
            var path = Environment.GetEnvironmentVariable("REGISTRY_FILE");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;

            Dictionary<string, object> values = null;
            var inKey = false;
            foreach (var raw in File.ReadLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    inKey = string.Equals(line[1..^1].TrimEnd('\\'), keyName.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
                    if (inKey) values ??= new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                }
                else if (inKey && line.StartsWith('"'))
                {
                    var name = Quoted(line, out var end);
                    var data = line[end..].TrimStart().TrimStart('=').TrimStart();
                    if (data.StartsWith('"'))
                    {
                        values[name] = Quoted(data, out _);
                    }
                    else if (data.StartsWith("dword:", StringComparison.OrdinalIgnoreCase))
                    {
                        values[name] = unchecked((int)Convert.ToUInt32(data[6..], 16));
                    }
                }
            }
            return values;
        }

        /// <summary>
        /// The quoted string that text starts with, with its \\ and \" escapes undone; end is the
        /// index after its closing quote.
        /// </summary>
        private static string Quoted(string text, out int end)
        {
            var result = new StringBuilder();
            var i = 1;
            for (; i < text.Length && text[i] != '"'; i++)
            {
                if (text[i] == '\\' && i + 1 < text.Length) i++;
                result.Append(text[i]);
            }
            end = i + 1;
            return result.ToString();
        }
    }

    public sealed class RegistryKey : IDisposable
    {
        private readonly string _name;

        internal RegistryKey(string name) { _name = name; }

        public RegistryKey OpenSubKey(string name)
        {
            var fullName = _name + "\\" + name;
            return Registry.ReadKey(fullName) == null ? null : new RegistryKey(fullName);
        }

        public object GetValue(string name) => Registry.GetValue(_name, name, null);

        public void Dispose() { }
    }
}
