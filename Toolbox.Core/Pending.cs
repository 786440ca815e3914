// Types that src/ uses and that are not written yet. Each is declared empty so that the app's
// build reports the members it still needs; a type moves out of this file once it is written.
namespace Toolbox.Core;

public class AttributionReview { }
public class AudioDifference { }
public class AudioModules { }
public class AudioPreview { }
public class AudioReport { }
public class BrandAssessment { }
public class BrandStress { }
public class DemoBuilder { }
public class DemoPackage { }
public class FolderComparison { }
public class FolderSnapshot { }
public class FolderSnapshots { }
public class MixRecall { }
public class PixelSize { }
public class PixelSizes { }
public class ProgramAudit { }
public class ProgramChange { }
public class RedlineReview { }
public class SafeAreaBox { }
public class SafeAreaReport { }
public class SoundFontAudit { }
public class SourceLedger { }
public class StudioChecks { }
public class StudioResult { }
public class SubtitleSafeArea { }
public class VoiceNotes { }
public class AssetAttribution { }
public enum StatusSeverity { Info, Error }
