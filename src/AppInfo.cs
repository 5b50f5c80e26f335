using System;

namespace GarnoRa {
    internal static class AppInfo {
        internal const string Product = "VelvaVio";
        internal const string DisplayName = "田园助手";
        internal const string Creator = "ExampleCreator";
        internal const string Version = "1.7.0";
        /// <summary>
        /// Four-part form of Version.
        /// </summary>
        internal const string AssemblyVersion = "1.7.0.0";
        internal const string OfficialOrigin = "https://updates.example";
        /// <summary>
        /// The manifest path embeds Version, so changing Version changes which manifest is fetched.
        /// </summary>
        internal const string ReleaseManifestUrl = OfficialOrigin + "/assets/downloads/VelvaVio-" + Version + ".release.json";
        /// <summary>
        /// VELVAVIO_SITE_ORIGIN (for example http://127.0.0.1:8765) points every site URL at another
        /// origin: its scheme, host and port replace those of the URL, whose path stays. Unset, the
        /// URL is returned exactly as written.
        /// </summary>
        internal static string Site(string url) {
            string origin = Environment.GetEnvironmentVariable("VELVAVIO_SITE_ORIGIN");
            if (string.IsNullOrEmpty(origin)) return url;
            Uri target = new Uri(origin, UriKind.Absolute), source = new Uri(url, UriKind.Absolute);
            return target.GetLeftPart(UriPartial.Authority) + source.PathAndQuery;
        }
    }
}
