using Microsoft.Windows.ApplicationModel.Resources;

namespace jaltavex.Sources.Utils
{
    public static class ResourceExtensions
    {
        private static readonly ResourceLoader _resourceLoader = new();

        /// <summary>
        /// The string stored under this key in Strings/en-us/Resources.resw.
        /// </summary>
        public static string GetLocalized(this string resourceKey) => _resourceLoader.GetString(resourceKey);
    }
}
