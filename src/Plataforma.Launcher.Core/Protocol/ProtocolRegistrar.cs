namespace Plataforma.Launcher.Core.Protocol;

/// <summary>
/// Registra el esquema de enlaces como protocolo URL del usuario (HKCU\Software\Classes\&lt;scheme&gt;)
/// apuntando al ejecutable, que recibe el enlace como <c>"%1"</c>.
/// </summary>
public sealed class ProtocolRegistrar
{
    private readonly IRegistryStore _store;
    private readonly string _scheme;

    public ProtocolRegistrar(IRegistryStore store, string scheme)
    {
        _store = store;
        _scheme = scheme;
    }

    /// <summary>Escribe solo los valores que faltan o difieren (p. ej. el launcher cambió de carpeta).</summary>
    public void EnsureRegistered(string exe)
    {
        Set(_scheme, "", $"URL:{_scheme}");
        Set(_scheme, "URL Protocol", "");
        Set(_scheme + "\\DefaultIcon", "", $"\"{exe}\",0");
        Set(_scheme + "\\shell\\open\\command", "", $"\"{exe}\" \"%1\"");
    }

    public void Unregister() => _store.DeleteTree(_scheme);

    private void Set(string subKey, string name, string value)
    {
        if (_store.GetValue(subKey, name) != value)
        {
            _store.SetValue(subKey, name, value);
        }
    }
}
