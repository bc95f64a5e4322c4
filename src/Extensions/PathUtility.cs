/*
 * Reports whether a string contains characters the platform forbids in paths, or the wildcards *
 * and ?.
 */
using System.IO;

namespace Sap.Plc.Common.Utilities.Extensions
{
    public static class PathUtility
    {
        /// <summary>
        /// Input must not be null, since both checks dereference it.
        /// </summary>
        public static bool HasInvalidCharacter(string input)
        {

            return HasInvalidPathCharacter(input) ||
                   HasWildCardCharacters(input);
        }

        private static bool HasInvalidPathCharacter(string folderToExtract)
        {
            return folderToExtract.IndexOfAny(Path.GetInvalidPathChars()) >= 0;
        }

        /// <summary>
        /// startIndex lets the scan skip a prefix; the only caller scans from the start.
        /// </summary>
        private static bool HasWildCardCharacters(string path, int startIndex = 0)
        {
            for (int i = startIndex; i < path.Length; i++)
            {
                char c = path[i];
                if (c == '*' || c == '?')
                {
                    return true;
                }
            }

            return false;
        }
    }
}
