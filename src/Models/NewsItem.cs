/*
 * Holds one news feed entry as read from JSON: each property is bound to a lowercase JSON name and
 * starts empty, so a missing field reads as empty text.
 */
using System.Text.Json.Serialization;

namespace WowLauncher.Models
{
    /// <summary>One entry of the news feed; Url is the page Open shows.</summary>
    public sealed class NewsItem
    {
        /// <summary>
        /// Date is kept as plain text and is never parsed here.
        /// </summary>
        [JsonPropertyName("date")]
        public string Date { get; set; } = "";

        [JsonPropertyName("category")]
        public string Category { get; set; } = "";

        [JsonPropertyName("tag")]
        public string Tag { get; set; } = "";

        [JsonPropertyName("title")]
        public string Title { get; set; } = "";

        [JsonPropertyName("summary")]
        public string Summary { get; set; } = "";

        [JsonPropertyName("url")]
        public string Url { get; set; } = "";
    }
}
