namespace Alerts;

/// <summary>The vehicle adapter's vendor library: its name and path (setting <c>vendor</c>).</summary>
internal sealed class VendorRecord
{
    public string Name = "";
    public string LibraryPath = "";
}

/// <summary>Calls into the vendor library (RP1210-style).</summary>
internal sealed class ApiClient
{
}
