/*
 * Drives the module catalog with signed packages. Each test gets a temp root and a fresh P-256
 * key, whose public half is written as publisher.key before a catalog is built from that root.
 * Manifests are serialized with LocalJson and signed with the private half. The tests cover
 * install with granted capabilities, update, rollback and uninstall, refusal of edited manifests,
 * ungranted capabilities and empty rollback, and verification of the starter packages shipped
 * under Catalog.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Toolbox.Core;

namespace Toolbox.Core.Tests;

public sealed class ModuleCatalogTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("toolbox-modules").FullName;
    readonly ECDsa publisher = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public void Dispose() { publisher.Dispose(); Directory.Delete(root, true); }

    ModuleCatalog Catalog()
    {
        // Root is also the directory passed to FromStarterCatalog as the starter catalog location,
        // next to the written key.
        File.WriteAllText(Path.Combine(root, "publisher.key"), Convert.ToBase64String(publisher.ExportSubjectPublicKeyInfo()));
        return ModuleCatalog.FromStarterCatalog(Path.Combine(root, "modules"), root);
    }

    SignedPackage Package(string version, params string[] capabilities)
    {
        var manifest = JsonSerializer.Serialize(new ModuleManifest("rewind", "Rewind", "Recap", version, "1.0.0", "Try it", capabilities), LocalJson.Options);
        // The signature covers the exact UTF-8 bytes of the serialized manifest, so any textual
        // edit to Manifest fails verification.
        var signature = publisher.SignData(Encoding.UTF8.GetBytes(manifest), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return new(manifest, Convert.ToBase64String(signature));
    }

    [Fact]
    public void InstallUpdateRollBackAndUninstall()
    {
        var catalog = Catalog();
        catalog.Install(Package("1.0.0", "Read files"), new HashSet<string> { "Read files" });
        // A first install leaves nothing to roll back to; after the 1.1.0 update, rollback
        // restores 1.0.0.
        Assert.False(catalog.CanRollback("rewind"));
        catalog.Install(Package("1.1.0"), new HashSet<string>());
        Assert.Equal("1.1.0", catalog.Installed("rewind")!.Version);
        catalog.Rollback("rewind");
        Assert.Equal("1.0.0", catalog.Installed("rewind")!.Version);
        catalog.Uninstall("rewind");
        Assert.Null(catalog.Installed("rewind"));
    }

    [Fact]
    public void RefusesTamperedPackagesMissingGrantsAndEmptyRollback()
    {
        var catalog = Catalog();
        var package = Package("1.0.0", "Read files");
        Assert.Throws<InvalidDataException>(() => catalog.Verify(package with { Manifest = package.Manifest.Replace("Recap", "Recaps") }));
        // A package asking for “Read files” is refused when the grant set is empty.
        Assert.Throws<UnauthorizedAccessException>(() => catalog.Install(package, new HashSet<string>()));
        Assert.Throws<InvalidOperationException>(() => catalog.Rollback("rewind"));
    }

    [Fact]
    public void StarterPackagesVerifyWithTheShippedKey()
    {
        var shipped = Path.Combine(AppContext.BaseDirectory, "Catalog");
        var catalog = ModuleCatalog.FromStarterCatalog(Path.Combine(root, "modules"), shipped);
        var ids = Directory.EnumerateFiles(shipped, "*.toolboxmodule").Select(file => catalog.Verify(ModuleCatalog.ReadPackage(file)).Id);
        Assert.Contains("stay-awake", ids);
    }
}
