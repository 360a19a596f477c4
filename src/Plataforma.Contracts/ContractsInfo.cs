namespace Plataforma.Contracts;

/// <summary>Assembly metadata for the shared contracts.</summary>
public static class ContractsInfo
{
    /// <summary>The logical assembly name.</summary>
    public const string AssemblyName = "Plataforma.Contracts";
}
