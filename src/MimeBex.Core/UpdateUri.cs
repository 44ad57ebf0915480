namespace MimeBex.Core;

/// <summary>Builds server addresses from a base URL.</summary>
public static class UpdateUri
{
    /// <summary>
    /// Joins a path to a base URL and keeps the base's own path:
    /// <c>http://h/x/</c> with <c>/api/a</c> gives <c>http://h/x/api/a</c>.
    /// </summary>
    public static Uri Resolve(string baseUrl, string path) =>
        new(new Uri(baseUrl.TrimEnd('/') + "/"), path.TrimStart('/'));
}
