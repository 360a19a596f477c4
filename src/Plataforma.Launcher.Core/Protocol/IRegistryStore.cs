namespace Plataforma.Launcher.Core.Protocol;

/// <summary>
/// El registro de Windows a la vista mínima que se necesita. Existe solo para poder
/// probar sin tocar el registro real.
/// </summary>
public interface IRegistryStore
{
    /// <summary>Devuelve el valor o <see langword="null"/> si la clave o el valor no existen.</summary>
    string? GetValue(string subKey, string name);

    /// <summary>
    /// Creates the key or value if it does not exist yet.
    /// </summary>
    void SetValue(string subKey, string name, string value);

    /// <summary>Borra la clave y todo lo que tenga debajo.</summary>
    void DeleteTree(string subKey);
}
