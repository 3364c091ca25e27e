using System;

namespace ZALLARIA.Shared
{
    /// <summary>
    /// Base URL is resolved at runtime and can be overridden with the
    /// ZALLARIA_BASE_URL environment variable; the relay URL likewise with
    /// ZALLARIA_RELAY_URL.
    /// </summary>
    public static class ZallariaUrls
    {
        /// <summary>
        /// An unset, empty or slash-only variable falls back to the default host; trailing slashes
        /// are trimmed so every path below joins with exactly one slash.
        /// </summary>
        private static readonly string Base =
            (Environment.GetEnvironmentVariable("ZALLARIA_BASE_URL") ?? "").TrimEnd('/') is var b && b.Length > 0
            ? b
            : "https://www.service.example";

        /// <summary>
        /// These fields read Base once when the class initializes, so later environment changes
        /// have no effect in the same process.
        /// </summary>
        public static readonly string Website = Base;
        public static readonly string Home = Base + "/projects";
        public static readonly string ConnectBridge = Base + "/connect-bridge";

        // Bridge protocol endpoints, resolved at class-load from the base URL.
        public static readonly string RegisterEndpoint = Base + "/api/bridge/register";
        public static readonly string PluginStatusEndpoint = Base + "/api/bridge/plugin-status";
        public static readonly string ActiveModelEndpoint = Base + "/api/bridge/active-model";
        /// <summary>
        /// Same path as RegisterEndpoint, so disconnect requests reach the registration route.
        /// </summary>
        public static readonly string DisconnectEndpoint = Base + "/api/bridge/register";

        // Cloud relay WebSocket endpoint.
        public static readonly string RelayWsEndpoint =
            (Environment.GetEnvironmentVariable("ZALLARIA_RELAY_URL") ?? "").TrimEnd('/') is var r && r.Length > 0
                ? r + "/connect"
                : "wss://relay.service.example/connect";
    }
}
