namespace MimeBex.Core;

/// <summary>
/// One file to download: where from, where to, the expected size and SHA-256, whether a
/// <c>.part</c> left by an earlier try may be continued, and the label shown as the current file.
/// </summary>
public sealed record DownloadRequest(Uri Url, string Path, long Size, string Sha256, bool Resume, string Label);
