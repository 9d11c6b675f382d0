/*
 * Holds application-wide constants: API version floor, logging and API endpoints, a debug flag, an
 * application identifier and names.
 */
using System;

namespace LanriNia
{
    static class Defaults
    {
        public const int MinSupportableApiVersion = 1;
        public const string SentryLogDsn = "YOUR_SENTRY_DSN";
        /// <summary>
        /// Read once at type initialisation; when LANRINIA_API_URL is unset the built-in address is
        /// used.
        /// </summary>
        public static readonly string ApiUrl = Environment.GetEnvironmentVariable("LANRINIA_API_URL") ?? "https://api.vpnservice.example/";
        public const bool IsDebug = false;

        public const string ApplicationId = "F5E80FD5-E30D-4D61-A02C-FF18EB761C1F";

       public const string StartupApplicationName = "BeldaRo";
        public static string ApplicationName = "BeldaRo";

        public static string DeveloperName = "appdeveloper";
    }
}
