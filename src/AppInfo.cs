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
    }
}
