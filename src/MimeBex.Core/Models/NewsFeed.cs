namespace MimeBex.Core.Models;

/// <summary>news.json.</summary>
public sealed class NewsFeed
{
    /// <summary>
    /// An absent list in the JSON leaves this empty.
    /// </summary>
    public List<NewsItem> Items { get; set; } = [];
}

public sealed class NewsItem
{
    public string Title { get; set; } = string.Empty;
    public string Date { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
}
