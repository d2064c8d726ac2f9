// Replacement for the Jotunn library's utilities: where the plugins' translation files lie.
using System.IO;
using System.Linq;

namespace Jotunn.Utils
{
    public static class TranslationFiles
    {
        /// <summary>The JSON files under any Translations/{language} folder of the plugin folder.</summary>
        public static string[] Find(string language)
        {
            string folder = BepInEx.Paths.PluginPath;
            if (!Directory.Exists(folder))
                return new string[0];
            string part = Path.Combine("Translations", language) + Path.DirectorySeparatorChar;
            return Directory.GetFiles(folder, "*.json", SearchOption.AllDirectories).Where(f => f.Contains(part)).OrderBy(f => f).ToArray();
        }
    }
}
