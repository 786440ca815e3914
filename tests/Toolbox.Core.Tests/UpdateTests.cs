/*
 * Checks update verification. A release serialized with LocalJson is signed with a P-256 key and
 * wrapped with its base64 signature. It is accepted only when the channel's public key verifies it
 * and its version is newer. The file also tests SHA-256 installer matching, refusal of http links,
 * and the public release feed served once from a local HttpListener.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Toolbox.Core;

namespace Toolbox.Core.Tests;

public sealed class UpdateTests
{
    static (UpdateChannel Channel, byte[] Manifest) Signed(string version, ECDsa signer)
    {
        var release = JsonSerializer.Serialize(new UpdateRelease(version, "Fixes", "https://example.test/t.exe", 3, "00"), LocalJson.Options);
        var signature = signer.SignData(Encoding.UTF8.GetBytes(release), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        // The channel starts with an empty public key, which the test fills in after signing.
        return (new UpdateChannel("https://example.test/m.json", "", []),
            JsonSerializer.SerializeToUtf8Bytes(new SignedManifest(release, Convert.ToBase64String(signature)), LocalJson.Options));
    }

    [Fact]
    public void SignedManifestIsAcceptedOnlyWhenNewerAndSignedByTheChannelKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var (channel, manifest) = Signed("1.2.0", key);
        channel = channel with { PublicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()) };
        Assert.Equal("1.2.0", UpdateChecker.NewVersion(manifest, channel, "1.0.0")!.Version);
        // An equal version is not an update and yields null rather than throwing.
        Assert.Null(UpdateChecker.NewVersion(manifest, channel, "1.2.0"));
        // A manifest signed by another key throws instead of returning null.
        Assert.Throws<InvalidDataException>(() => UpdateChecker.NewVersion(Signed("1.2.0", other).Manifest, channel, "1.0.0"));
        Assert.Throws<InvalidDataException>(() => UpdateVerifier.SecureUri("http://example.test/t.exe"));
    }

    [Fact]
    public async Task InstallerHashMustMatch()
    {
        var path = Path.GetTempFileName();
        await File.WriteAllTextAsync(path, "abc");
        // Hash of the bytes “abc”, in the upper-case hex that ToHexString writes.
        var hash = Convert.ToHexString(SHA256.HashData("abc"u8));
        var release = new UpdateRelease("1.1.0", "", "", 3, hash);
        Assert.True(await UpdateVerifier.MatchesInstaller(path, release, default));
        Assert.False(await UpdateVerifier.MatchesInstaller(path, release with { Sha256 = new string('0', 64) }, default));
        File.Delete(path);
    }

    [Fact]
    public async Task PublicFeedOnThisMachineOffersOnlyANewerReleaseForTheRuntime()
    {
        using var listener = new HttpListener();
        int port = Random.Shared.Next(20000, 60000);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            // The 120.0.0 release targets win-arm64, so for win-x64 only 99.0.0, with notes
            // “Faster”, is offered.
            var body = """[{"version":"120.0.0","runtime":"win-arm64","notes":[],"url":""},{"version":"99.0.0","runtime":"win-x64","notes":["Faster"],"url":""}]"""u8.ToArray();
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        // Feed is set on the type itself, so this address applies to every later check in the
        // process.
        PublicReleases.Feed = new Uri($"http://127.0.0.1:{port}/releases.json");
        var result = await PublicReleases.Check("win-x64", default);
        Assert.Equal("99.0.0", result.Update!.Version);
        Assert.Equal(["Faster"], result.Update.Notes);
    }
}
