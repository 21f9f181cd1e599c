/*
 * Loads the agent's options from fixed registry values under the default user hive into an
 * AgentSettings object. Load starts from the property defaults and reads each value in its own try
 * block. A failed read or a type mismatch only logs an error and leaves that one setting at its
 * default. Numbers are expected as DWORD values and flags as strings compared without regard to
 * case. Numbers out of range are replaced by a default or clamped.
 */
using Microsoft.Win32;
using System;
using WSMAgent.Infrastructure.Logging;

namespace WSMAgent.Infrastructure.Configuration
{
    // Provider that reads agent-specific registry values.
    // Back-compat friendly: missing values keep previous defaults.
    public class AgentSettings
    {
        public string PortalBaseUrl { get; set; }
        public int IdleMinutes { get; set; } = 15;
        public bool DisconnectOnIdle { get; set; } = false;
        public bool Visible { get; set; } = true;
        public int StatsFrequencyMinutes { get; set; } = 5;
        public bool RunElevated { get; set; } = false;

        // Live view broadcast (agent → portal SignalR)
        public string LiveHubUrl { get; set; }
        public bool LiveBroadcastEnabled { get; set; } = false;
        /// <summary>
        /// Load raises stored values below 500 to 500, but uses 5000 when the value is absent.
        /// </summary>
        public int LiveBroadcastFrequencyMs { get; set; } = 5000;
    }

    public class AgentSettingsProvider
    {
        private readonly ILogger _logger;

        /// <summary>
        /// Registry.GetValue needs the full key path including the hive, so the hive is part of
        /// this constant.
        /// </summary>
        private const string RegistryRoot = @"HKEY_USERS\.DEFAULT\SOFTWARE\Dorlafen";

        public AgentSettingsProvider(ILogger logger) { _logger = logger; }

        /// <summary>
        /// Each setting is isolated, so one bad value cannot stop the rest from loading.
        /// </summary>
        public AgentSettings Load()
        {
            var settings = new AgentSettings();

            // Portal (may be missing)
            try
            {
                // Registry.GetValue returns null when the key or value is absent. A value that is
                // not a string throws on the cast and lands in the catch, so PortalBaseUrl stays
                // null.
                settings.PortalBaseUrl = (string)Registry.GetValue(RegistryRoot, "Portal", null);
                if (string.IsNullOrWhiteSpace(settings.PortalBaseUrl))
                {
                    _logger.Info("Registry key 'Portal' not found or empty.");
                }
            }
            catch
            {
                _logger.Error("Failed to read 'Portal' from registry.");
            }

            // IdleMinutes (optional; default 15)
            try
            {
                // The (int?) unbox works only for a DWORD value. A string such as "20" throws and
                // keeps 15. Example: a stored 0 becomes 15, and a stored 30 stays 30.
                int minutes = (int?)Registry.GetValue(RegistryRoot, "IdleMinutes", null) ?? 15;
                if (minutes <= 0) minutes = 15;
                settings.IdleMinutes = minutes;
            }
            catch
            {
                _logger.Error("Failed to read 'IdleMinutes' from registry.");
            }

            // DisconnectOnIdle (optional; default false)
            try
            {
                var disconnect = (string)Registry.GetValue(RegistryRoot, "DisconnectOnIdle", null);
                // Only the text true, in any casing, turns this on. Null, empty or any other text
                // gives false.
                settings.DisconnectOnIdle = string.Equals(disconnect, "true", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                _logger.Error("Failed to read 'DisconnectOnIdle' from registry.");
            }

            // Visible (optional; default true)
            try
            {
                var visible = (string)Registry.GetValue(RegistryRoot, "Visible", null);
                // This check runs the other way from the true flags: only the text false hides the
                // agent, and anything else keeps the default true.
                if (!string.IsNullOrEmpty(visible) && visible.Equals("false", StringComparison.OrdinalIgnoreCase))
                {
                    settings.Visible = false;
                }
            }
            catch
            {
                _logger.Error("Failed to read 'Visible' from registry.");
            }

            // StatsFrequencyMinutes (optional; default 5)
            try
            {
                // This reads the value named Frequency. Zero or a negative number becomes 5.
                int val = (int?)Registry.GetValue(RegistryRoot, "Frequency", null) ?? 5;
                if (val < 1) val = 5;
                settings.StatsFrequencyMinutes = val;
            }
            catch
            {
                _logger.Error("Failed to read 'Frequency' from registry.");
            }

            // RunElevated (optional; default false)
            try
            {
                var elevated = (string)Registry.GetValue(RegistryRoot, "RunElevated", null);
                if (!string.IsNullOrEmpty(elevated) && elevated.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    settings.RunElevated = true;
                }
            }
            catch
            {
                _logger.Error("Failed to read 'RunElevated' from registry.");
            }

            // LiveHubUrl (optional; default null)
            try
            {
                // The value is kept as read, with no check. A missing value leaves null.
                settings.LiveHubUrl = (string)Registry.GetValue(RegistryRoot, "LiveHubUrl", null);
            }
            catch
            {
                _logger.Error("Failed to read 'LiveHubUrl' from registry.");
            }

            // LiveBroadcastEnabled (optional; default false)
            try
            {
                var liveEnabled = (string)Registry.GetValue(RegistryRoot, "LiveBroadcastEnabled", null);
                settings.LiveBroadcastEnabled = string.Equals(liveEnabled, "true", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                _logger.Error("Failed to read 'LiveBroadcastEnabled' from registry.");
            }

            // LiveBroadcastFrequencyMs (optional; default 5000)
            try
            {
                int val = (int?)Registry.GetValue(RegistryRoot, "LiveBroadcastFrequencyMs", null) ?? 5000;
                // Low values are clamped, not reset to the default: a stored 200 becomes 500,
                // while a missing value gives 5000.
                if (val < 500) val = 500;
                settings.LiveBroadcastFrequencyMs = val;
            }
            catch
            {
                _logger.Error("Failed to read 'LiveBroadcastFrequencyMs' from registry.");
            }

            return settings;
        }
    }
}
