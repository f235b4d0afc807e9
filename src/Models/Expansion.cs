namespace WowLauncher.Models
{
    /// <summary>One game version the Play page offers.</summary>
    public sealed class Expansion
    {
        public string DisplayName { get; set; } = "";

        public string ShortName { get; set; } = "";
    }
}
