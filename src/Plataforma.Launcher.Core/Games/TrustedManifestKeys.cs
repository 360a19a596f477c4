using Plataforma.Updates.Manifest;

namespace Plataforma.Launcher.Core.Games;

/// <summary>
/// The set of public keys this launcher trusts to sign game manifests: a build or a configuration
/// decides which keys are trusted, never the file being downloaded.
/// </summary>
/// <remarks>
/// The keys are configured rather than fixed at build time, so one launcher build can serve games signed
/// by different workflows.
/// </remarks>
public sealed class TrustedManifestKeys : IDisposable
{
    private readonly ManifestVerifier _verifier;

    public TrustedManifestKeys(IEnumerable<KeyValuePair<string, string>> keys)
    {
        // The verifier takes the keys once at construction; later changes to the options do not
        // reach this instance.
        _verifier = new ManifestVerifier(keys);
    }

    /// <summary>Builds the set from <see cref="LauncherOptions.TrustedManifestKeys"/>.</summary>
    public static TrustedManifestKeys FromOptions(LauncherOptions options) =>
        new(options.TrustedManifestKeys);

    /// <summary>Number of configured keys.</summary>
    public int Count => _verifier.KeyCount;

    /// <summary>Verifies a manifest's raw bytes against the published signature.</summary>
    public ManifestVerificationResult Verify(ReadOnlySpan<byte> manifestJson, string signature) =>
        _verifier.Verify(manifestJson, signature);

    /// <summary>
    /// Disposing the verifier releases the keys, so Verify must not be called after this.
    /// </summary>
    public void Dispose() => _verifier.Dispose();
}
