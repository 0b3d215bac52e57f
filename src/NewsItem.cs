using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace TelreMex;

/// <summary>One entry of the news column.</summary>
public sealed class NewsItem
{
    public string Title { get; set; } = "";

    /// <summary>Where the news list (a JSON array of items) is read.</summary>
    public static string Url { get; set; } = "https://meltaro.example/api/news";

    /// <summary>The first <paramref name="count"/> items, in the server's order.</summary>
    public static async Task<List<NewsItem>> LoadAsync(int count)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        var items = await http.GetFromJsonAsync<List<NewsItem>>(Url, JsonSerializerOptions.Web) ?? [];
        return items.Take(count).ToList();
    }
}
