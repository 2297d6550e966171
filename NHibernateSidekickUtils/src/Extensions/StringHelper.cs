/*
 * String extensions for building database identifiers. They split PascalCase names into
 * underscore-joined words, cut names to a length limit, and wrap text in a delimiter character.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace NHibernate.Sidekick.Utils.Extensions
{
    public static class StringHelper
    {
        public static string ToUnderscoredNaming(this string textToSplit)
        {
            // The split happens before each uppercase letter except at the start. "OrderLine"
            // becomes "Order_Line", and "ID" becomes "I_D".
            var splitArray = Regex.Split(textToSplit, @"(?<!^)(?=[A-Z])");

            var builder = new StringBuilder();
            foreach (string s in splitArray)
            {
                builder.AppendFormat("{0}_", s);
            }

            return builder.ToString().TrimEnd('_');
        }

        public static string Truncate(this string text, int endIndex)
        {
            if(text.Length > endIndex)
            {
                // Only names that were cut lose trailing underscores, so a cut never ends in a
                // dangling separator.
                text = text.Substring(0, endIndex).TrimEnd(new[] {'_'});
            }

            return text;
        }

        public static string WrapInCharacter(this string text, char wrapper)
        {
            return string.Format(CultureInfo.CurrentCulture, "{0}{1}{0}", wrapper, text);
        }
    }
}
