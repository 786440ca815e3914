using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Toolbox.Core;

public enum ToolboxPlatform { Windows }

/// <summary>The plain-text summary that Settings copies for a support request. It names versions
/// and settings only: no paths, user names or file contents.</summary>
public static class TroubleshootingSummary
{
    public static string Create(ToolboxPlatform platform, bool backgroundUpdateChecks, ModuleCatalog? modules)
    {
        var text = new StringBuilder()
            .AppendLine($"Toolbox {Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "unknown"}")
            .AppendLine($"Platform: {platform} · {RuntimeInformation.OSDescription} · {RuntimeInformation.OSArchitecture}")
            .AppendLine($"Runtime: {RuntimeInformation.FrameworkDescription}")
            .AppendLine($"Background update checks: {(backgroundUpdateChecks ? "on" : "off")}");
        if (modules is not null)
        {
            var installed = modules.InstalledModules();
            text.AppendLine($"Installed modules: {installed.Count}");
            foreach (var manifest in installed)
            {
                text.AppendLine($"- {manifest.Id} {manifest.Version}");
            }
        }
        return text.ToString();
    }
}

public sealed partial class ModuleCatalog
{
    /// <summary>Every installed module, by id.</summary>
    public IReadOnlyList<ModuleManifest> InstalledModules() => !Directory.Exists(root) ? [] :
        [.. Directory.GetDirectories(root).Select(Path.GetFileName).Order(StringComparer.Ordinal)
            .Select(id => Installed(id!)).OfType<ModuleManifest>()];
}

/// <summary>How the status line colours a message.</summary>
public enum StatusSeverity { Info, Error }
