using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Toolbox.Core;

public sealed record ModuleManifest(string Id, string Title, string Description, string Version,
    string MinimumHost, string Example, string[] Capabilities);

/// <summary>
/// A module file: the manifest's JSON text and an ECDSA P-256 / SHA-256 signature (DER) of its UTF-8
/// bytes by the publisher, in Base64.
/// </summary>
public sealed record SignedPackage(string Manifest, string Signature);

/// <summary>
/// Verifies packages against the publisher's key and keeps the installed modules under root: each
/// module's folder holds the current package and, after an update, the one it replaced.
/// </summary>
public sealed partial class ModuleCatalog(string root, string publisherKey)
{
    const string Current = "current.toolboxmodule", Previous = "previous.toolboxmodule";

    /// <summary>The publisher key ships as publisher.key beside the starter packages.</summary>
    public static ModuleCatalog FromStarterCatalog(string root, string catalogRoot) =>
        new(root, File.ReadAllText(Path.Combine(catalogRoot, "publisher.key")).Trim());

    public static SignedPackage ReadPackage(string path) =>
        LocalJson.Read<SignedPackage>(path) ?? throw new InvalidDataException("The module file is empty.");

    public static void WritePackage(string path, SignedPackage package) => LocalJson.Write(path, package, true);

    /// <summary>Whether signature (base64 DER, ECDSA P-256 over SHA-256) signs text's UTF-8 bytes
    /// under publicKey (base64 SPKI). Module packages and update manifests share it.</summary>
    internal static bool SignedBy(string publicKey, string? text, string? signature)
    {
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        byte[] bytes;
        try { bytes = Convert.FromBase64String(signature ?? ""); }
        catch (FormatException) { bytes = []; }
        return text is not null && key.VerifyData(Encoding.UTF8.GetBytes(text), bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }

    public ModuleManifest Verify(SignedPackage package)
    {
        if (!SignedBy(publisherKey, package.Manifest, package.Signature))
            throw new InvalidDataException("The module signature is not valid.");
        var manifest = JsonSerializer.Deserialize<ModuleManifest>(package.Manifest, LocalJson.Options);
        if (manifest is null || !ModuleId().IsMatch(manifest.Id ?? "") || !System.Version.TryParse(manifest.Version, out _))
            throw new InvalidDataException("The module manifest is not valid.");
        return manifest with { Capabilities = manifest.Capabilities ?? [] };
    }

    public ModuleManifest? Installed(string id)
    {
        var path = Path.Combine(Folder(id), Current);
        return File.Exists(path) ? Verify(ReadPackage(path)) : null;
    }

    /// <summary>
    /// Refuses unless every capability the manifest asks for was granted. An installed version is
    /// kept as the rollback copy.
    /// </summary>
    public void Install(SignedPackage package, IReadOnlySet<string> granted)
    {
        var manifest = Verify(package);
        if (manifest.Capabilities.FirstOrDefault(capability => !granted.Contains(capability)) is { } missing)
            throw new UnauthorizedAccessException($"{manifest.Title} needs the capability “{missing}”.");
        var folder = Folder(manifest.Id);
        Directory.CreateDirectory(folder);
        var current = Path.Combine(folder, Current);
        if (File.Exists(current)) File.Copy(current, Path.Combine(folder, Previous), true);
        WritePackage(current, package);
    }

    public void Uninstall(string id)
    {
        if (Directory.Exists(Folder(id))) Directory.Delete(Folder(id), true);
    }

    public bool CanRollback(string id) => File.Exists(Path.Combine(Folder(id), Previous));

    public void Rollback(string id)
    {
        if (!CanRollback(id)) throw new InvalidOperationException("There is no earlier version to roll back to.");
        Verify(ReadPackage(Path.Combine(Folder(id), Previous)));
        File.Move(Path.Combine(Folder(id), Previous), Path.Combine(Folder(id), Current), true);
    }

    string Folder(string id) => ModuleId().IsMatch(id)
        ? Path.Combine(root, id)
        : throw new ArgumentException("A module id holds lower-case letters, digits and hyphens.");

    [GeneratedRegex("^[a-z0-9]+(-[a-z0-9]+)*$")]
    private static partial Regex ModuleId();
}
