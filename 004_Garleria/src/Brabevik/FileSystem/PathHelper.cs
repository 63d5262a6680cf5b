using System.IO;

namespace Brabevik.FileSystem
{
    public static class PathHelper
    {
        /// <summary>
        /// Follows Path.Combine: a rooted part drops every part before it.
        /// </summary>
        public static string Combine(params string[] parts)
        {
            return Path.Combine(parts);
        }
    }
}
