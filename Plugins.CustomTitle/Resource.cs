using System.IO;

namespace Plugins.CustomTitle
{
    /// <summary>The plug-in's resources: the default rules text ships inside the assembly.</summary>
    internal static class Resource
    {
        public static string Rules { get; } =
            new StreamReader(typeof(Resource).Assembly.GetManifestResourceStream("Plugins.CustomTitle.Rules.txt")!).ReadToEnd();
    }
}
