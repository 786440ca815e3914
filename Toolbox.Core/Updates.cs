using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Toolbox.Core;

/// <summary>The verified update channel, read from Release/update-channel.json beside the app.
/// PublicKey is the base64 SPKI of the ECDSA P-256 key that signs the manifest.</summary>
public sealed record UpdateChannel(string ManifestUrl, string PublicKey, string[] PublisherCertificateHashes);

/// <summary>One release in a signed manifest. Sha256 is the installer's hash in hex.</summary>
public sealed record UpdateRelease(string Version, string Notes, string Installer, long Bytes, string Sha256);

/// <summary>The manifest as served: the release JSON and a DER signature over its UTF-8 bytes.</summary>
public sealed record SignedManifest(string Release, string Signature);

public static class UpdateChecker
{
    public const long MaximumManifestBytes = 64 * 1024;

    /// <summary>The signed release when it is newer than current, else null. A manifest whose
    /// signature does not verify with the channel's key is refused.</summary>
    public static UpdateRelease? NewVersion(byte[] manifest, UpdateChannel channel, string current)
    {
        var signed = JsonSerializer.Deserialize<SignedManifest>(manifest, LocalJson.Options)
            ?? throw new InvalidDataException("The update manifest is empty.");
        if (!ModuleCatalog.SignedBy(channel.PublicKey, signed.Release, signed.Signature))
        {
            throw new InvalidDataException("The update manifest signature is not valid.");
        }
        var release = JsonSerializer.Deserialize<UpdateRelease>(signed.Release, LocalJson.Options)
            ?? throw new InvalidDataException("The update manifest holds no release.");
        return Version.Parse(release.Version) > Version.Parse(current) ? release : null;
    }
}

public static class UpdateVerifier
{
    /// <summary>Installers are only fetched over HTTPS.</summary>
    public static Uri SecureUri(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? uri : throw new InvalidDataException("The installer address must use HTTPS.");

    public static async Task<bool> MatchesInstaller(string path, UpdateRelease release, CancellationToken token)
    {
        await using var stream = File.OpenRead(path);
        if (stream.Length != release.Bytes)
        {
            return false;
        }
        byte[] hash = await SHA256.HashDataAsync(stream, token);
        return Convert.ToHexString(hash).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>The HTTP client that update downloads share.</summary>
public static class ReleaseHttp
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMinutes(10) };

    public static Task<HttpResponseMessage> GetAsync(Uri uri, HttpCompletionOption option, CancellationToken token) =>
        Client.GetAsync(uri, option, token);
}

public sealed record PublicRelease(string Version, string Runtime, string[] Notes, string Url);

public sealed record PublicReleaseCheck(PublicRelease? Update, PublicRelease? Latest);

/// <summary>Reads the public preview feed: a JSON array of releases, one per runtime and version.</summary>
public static class PublicReleases
{
    /// <summary>The feed address; a test or a mirror points it elsewhere.</summary>
    public static Uri Feed { get; set; } = new("https://cynofen.com/apps/toolbox/releases.json");

    public static async Task<PublicReleaseCheck> Check(string runtime, CancellationToken token)
    {
        using var response = await ReleaseHttp.GetAsync(Feed, HttpCompletionOption.ResponseContentRead, token);
        response.EnsureSuccessStatusCode();
        var releases = JsonSerializer.Deserialize<PublicRelease[]>(await response.Content.ReadAsStringAsync(token), LocalJson.Options) ?? [];
        var latest = releases.Where(release => release.Runtime == runtime).MaxBy(release => Version.Parse(release.Version));
        var installed = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0);
        return new(latest is not null && Version.Parse(latest.Version) > installed ? latest : null, latest);
    }
}

/// <summary>Checks an installer's Authenticode signature with Windows, then that its signer is one
/// of the publisher certificates (SHA-256 of the certificate, hex).</summary>
public static class Authenticode
{
    public static void Verify(string path, string[] publisherCertificateHashes)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Installer signatures can only be checked on Windows.");
        }
        var file = new FileInfoData { Size = Marshal.SizeOf<FileInfoData>(), Path = path };
        var data = new TrustData { Size = Marshal.SizeOf<TrustData>(), UiChoice = 2, UnionChoice = 1, StateAction = 0 };
        var filePointer = Marshal.AllocHGlobal(file.Size);
        try
        {
            Marshal.StructureToPtr(file, filePointer, false);
            data.File = filePointer;
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            if (WinVerifyTrust(-1, ref action, ref data) != 0)
            {
                throw new InvalidDataException("The installer's signature is not trusted by Windows.");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(filePointer);
        }
#pragma warning disable SYSLIB0057
        using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
        string hash = Convert.ToHexString(SHA256.HashData(signer.RawData));
        if (!publisherCertificateHashes.Contains(hash, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The installer was not signed by the expected publisher.");
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfoData
    {
        public int Size;
        public string Path;
        public IntPtr Handle;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public int Size;
        public IntPtr PolicyCallbackData, SipClientData;
        public int UiChoice, RevocationChecks, UnionChoice;
        public IntPtr File;
        public int StateAction;
        public IntPtr StateData, UrlReference;
        public int ProviderFlags, UiContext;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
}
