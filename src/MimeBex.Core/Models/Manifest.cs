namespace MimeBex.Core.Models;

/// <summary>manifest.json: every file of the client version, with its size and SHA-256.</summary>
public sealed class Manifest
{
    public string Version { get; set; } = string.Empty;
    public List<ManifestFile> Files { get; set; } = [];
}

/// <summary>One client file; Path is relative to the install folder, with '/'.</summary>
public sealed class ManifestFile
{
    public string Path { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public bool Critical { get; set; }
}
