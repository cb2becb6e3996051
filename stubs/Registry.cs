// Stands in for the Windows registry (Microsoft.Win32), which .NET has only on Windows: the members that
// License.cs calls, with keys and values kept in memory for this process and empty at start.
// TagSync.csproj compiles it only when not building on Windows.
namespace Microsoft.Win32;

internal static class Registry
{
    public static readonly RegistryKey CurrentUser = new();
}

internal sealed class RegistryKey : IDisposable
{
    private readonly Dictionary<string, RegistryKey> subKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, object> values = new(StringComparer.OrdinalIgnoreCase);

    public RegistryKey? OpenSubKey(string name) => subKeys.GetValueOrDefault(name);
    public RegistryKey CreateSubKey(string name) => subKeys.TryGetValue(name, out var key) ? key : subKeys[name] = new();
    public object? GetValue(string name) => values.GetValueOrDefault(name);
    public void SetValue(string name, object value) => values[name] = value;
    public void DeleteValue(string name, bool throwOnMissingValue) => values.Remove(name);
    public void Dispose() { }
}
