using System.Text.Json;

namespace MimeBex.Core;

/// <summary>The JSON settings shared by the server resources and the local state file.</summary>
public static class JsonDefaults
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}
