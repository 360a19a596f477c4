/*
 * Builds real manifests from files written to temporary folders, then checks ECDSA signing and
 * verification, the difference between two builds, the checks that `Parse` applies and the helpers
 * for slugs, versions, paths and storage keys. Each parse case changes one fragment of valid JSON,
 * so that a single broken rule causes the `FormatException`.
 */
using System.Security.Cryptography;
using System.Text;
using Plataforma.Updates;
using Plataforma.Updates.Manifest;

namespace Plataforma.Tests.Updates;

public class ManifestTests
{
    /// <summary>
    /// These sizes appear in the JSON as "min":256, which one parse case changes.
    /// </summary>
    private static readonly ManifestChunking Chunking = new(256, 1024, 4096);

    private static BuildManifest Build(string version, params (string Path, string Text)[] files)
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        foreach ((string path, string text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path))!);
            File.WriteAllText(Path.Combine(folder, path), text);
        }

        // Each call uses a new temporary folder, and the first file given becomes the entrypoint.
        return BuildManifest.Create("demo-game", version, files[0].Path, Chunking, folder);
    }

    [Fact]
    public void Signed_manifest_verifies_and_tampered_or_foreign_ones_do_not()
    {
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using ECDsa other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[] json = Build("1.0.0", ("game.sh", "echo hola")).ToJson();
        using ManifestVerifier verifier = new([new("k1", Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()))]);

        Assert.Equal(1, verifier.KeyCount);
        Assert.Equal(ManifestVerificationResult.Valid, verifier.Verify(json, ManifestVerifier.Sign(json, "k1", key)));
        byte[] tampered = [.. json];
        // Flipping the low bit of the next-to-last byte changes the signed bytes, so the signature
        // made over the original JSON no longer matches.
        tampered[^2] ^= 1;
        Assert.Equal(ManifestVerificationResult.BadSignature, verifier.Verify(tampered, ManifestVerifier.Sign(json, "k1", key)));
        // A signature from a different key under the known id "k1" is BadSignature, not
        // UnknownKey.
        Assert.Equal(ManifestVerificationResult.BadSignature, verifier.Verify(json, ManifestVerifier.Sign(json, "k1", other)));
        // An id that is not registered gives UnknownKey even when the signing key is correct.
        Assert.Equal(ManifestVerificationResult.UnknownKey, verifier.Verify(json, ManifestVerifier.Sign(json, "k2", key)));
        Assert.Equal(ManifestVerificationResult.Malformed, verifier.Verify(json, "sin-firma"));
        // The constructor decodes the public key immediately, so bad base64 fails when the
        // verifier is created.
        Assert.Throws<FormatException>(() => new ManifestVerifier([new("k1", "no es base64")]));
    }

    [Fact]
    public void Diff_lists_changed_files_their_chunks_and_dropped_files()
    {
        BuildManifest v1 = Build("1.0.0", ("game.sh", "run"), ("data/a.txt", "aaa"), ("old.txt", "bye"));
        // Compared with v1, game.sh is unchanged, a.txt changes, b.txt is new and old.txt is gone.
        BuildManifest v2 = Build("1.1.0", ("game.sh", "run"), ("data/a.txt", "AAA"), ("data/b.txt", "bbb"));

        BuildDiffResult diff = BuildDiff.Compute(v1, v2);

        Assert.Equal(["data/a.txt", "data/b.txt"], diff.FilesToWrite.Select(f => f.Path).Order());
        Assert.Equal(["game.sh"], diff.UnchangedFiles.Select(f => f.Path));
        Assert.Equal(["old.txt"], diff.FilesToDelete);
        // The download set is the distinct chunks of the files to write; the sets are compared
        // after sorting.
        Assert.Equal(diff.FilesToWrite.SelectMany(f => f.Chunks).Distinct().Order(), diff.ChunksToDownload.Order());
        // A null previous manifest means nothing is installed, so all three files are written.
        Assert.Equal(3, BuildDiff.Compute(null, v2).FilesToWrite.Count);
    }

    [Theory]
    [InlineData("\"game\":\"demo-game\"", "\"game\":\"Demo/Game\"")]
    [InlineData("\"version\":\"1.0.0\"", "\"version\":\"../1\"")]
    [InlineData("\"path\":\"game.sh\"", "\"path\":\"../game.sh\"")]
    [InlineData("\"entrypoint\":\"game.sh\"", "\"entrypoint\":\"otro.sh\"")]
    [InlineData("\"min\":256", "\"min\":0")]
    public void Parse_rejects_what_the_rules_reject(string good, string bad)
    {
        string json = Encoding.UTF8.GetString(Build("1.0.0", ("game.sh", "echo")).ToJson());
        // This check makes sure the replacement really changes the JSON, so the exception comes
        // from the bad value.
        Assert.Contains(good, json);
        Assert.Throws<FormatException>(() => BuildManifest.Parse(Encoding.UTF8.GetBytes(json.Replace(good, bad))));
    }

    [Fact]
    public void Rules_accept_slugs_versions_and_paths_that_stay_inside()
    {
        Assert.Matches(ManifestRules.GameSlug(), "mi-juego-2");
        // A trailing newline must not match, which a plain $ anchor in .NET would allow.
        Assert.DoesNotMatch(ManifestRules.GameSlug(), "mi-juego\n");
        Assert.DoesNotMatch(ManifestRules.GameSlug(), "-juego");
        Assert.True(ManifestRules.IsValidVersion("1.2.3-beta.1"));
        Assert.False(ManifestRules.IsValidVersion("1.2/3"));
        Assert.True(ManifestRules.IsValidPath("a/b.txt"));
        // An empty segment, a backslash separator and a drive-relative path are all refused.
        Assert.False(ManifestRules.IsValidPath("a//b.txt"));
        Assert.False(ManifestRules.IsValidPath("a\\b.txt"));
        Assert.False(ManifestRules.IsValidPath("C:x"));
        // The signature key is the manifest key plus ".sig", under games/{slug}/builds/{version}.
        Assert.Equal("games/demo/builds/1.0.0/manifest.json.sig",
            BuildStorageKeys.SignatureOf(BuildStorageKeys.Manifest("demo", "1.0.0")));
        // A chunk key is built only from a valid chunk id, so a value like "../x" is refused.
        Assert.Throws<ArgumentException>(() => BuildStorageKeys.Chunk("../x"));
    }
}
