using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Plataforma.Launcher.Core.Protocol;

/// <summary>El registro del usuario actual (HKCU), con las claves relativas a <c>root</c>.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsRegistryStore : IRegistryStore
{
    private readonly string _root;

    public WindowsRegistryStore(string root)
    {
        _root = root;
    }

    public string? GetValue(string subKey, string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(Path(subKey));
        return key?.GetValue(name) as string;
    }

    public void SetValue(string subKey, string name, string value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Path(subKey));
        key.SetValue(name, value);
    }

    public void DeleteTree(string subKey) =>
        Registry.CurrentUser.DeleteSubKeyTree(Path(subKey), throwOnMissingSubKey: false);

    private string Path(string subKey) => _root + "\\" + subKey;
}
