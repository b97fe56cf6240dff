using System.Text;

namespace MWImporter
{
    public static class StringHelper
    {
        /// <summary>
        /// Runs of white space and control characters become one space, and none is left at
        /// either end: "Destroy\r\n  the  base" gives "Destroy the base".
        /// </summary>
        public static string FilterWhiteSpaces(string p_text)
        {
            if (p_text == null)
                return null;
            var result = new StringBuilder(p_text.Length);
            bool space = false;
            foreach (char c in p_text)
            {
                if (char.IsWhiteSpace(c) || char.IsControl(c))
                {
                    space = result.Length > 0;
                    continue;
                }
                if (space)
                    result.Append(' ');
                space = false;
                result.Append(c);
            }
            return result.ToString();
        }
    }
}
