namespace Toolbox.Core; internal static class Placeholder {}
