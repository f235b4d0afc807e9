namespace WowLauncher.Models
{
    /// <summary>One game version the Play page offers.</summary>
    public sealed class Expansion
    {
        public string DisplayName { get; set; } = "";

        public string ShortName { get; set; } = "";

        public int Build { get; set; }

        /// <summary>Image URLs; empty when the manifest names none.</summary>
        public string HeroImage { get; set; } = "";

        public string LogoImage { get; set; } = "";

        /// <summary>The build's ClientFileManifest and the SHA-256 of its exact bytes.</summary>
        public string FileManifestUrl { get; set; } = "";

        public string FileManifestSha256 { get; set; } = "";
    }
}
