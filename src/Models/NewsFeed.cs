/*
 * Maps a JSON object's items array onto Items, which is empty when the array is absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WowLauncher.Models
{

    public sealed class NewsFeed
    {
        [JsonPropertyName("items")]
        public List<NewsItem> Items { get; set; } = new();
    }
}
