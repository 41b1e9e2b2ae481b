using System.Linq;

namespace FenvaZo._0_
{
    static class StringExtension
    {
        /// <summary>
        /// Drops the characters that Windows forbids in file names: \ / : * ? " &lt; &gt; | and the
        /// control characters.
        /// </summary>
        public static string clean(this string text)
        {
            return new string(text.Where(c => c >= ' ' && "\\/:*?\"<>|".IndexOf(c) < 0).ToArray());
        }
    }
}
