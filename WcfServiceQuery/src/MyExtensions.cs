/*
 * Extension methods that turn values into SQL literal text: single-quoted, with embedded quotes
 * doubled, numbers and dates formatted with the invariant culture, and null written as the bare
 * word NULL.
 */
using System;
using System.Globalization;

namespace WcfServiceQuery
{
    static class MyExtensions
    {
        public static string EscapeCharsForDB(this String text)
        {
            // Doubling keeps a value inside its literal, e.g. O'Brien becomes O''Brien and then
            // 'O''Brien'.
            string newText = text.Replace("'", "''");
            return newText;
        }

        public static String ToDBString(this bool? value)
        {
            if (value == null) return "NULL";
            if (value == true) return "'T'";
            return "'F'";
        }

        public static String ToDBString(this decimal value)
        {
            // The "F" format with invariant info uses a period and two decimals by default, so
            // 12.5 gives '12.50'.
            string s = string.Format("'{0}'", EscapeCharsForDB(value.ToString("F", NumberFormatInfo.InvariantInfo)));
            return s;
        }

        public static String ToDBString(this decimal? value)
        {
            if (value == null) return "NULL";
            return ToDBString(value.Value);
        }

        public static String ToDBString(this DateTime value)
        {
            string s = string.Format("'{0}'", EscapeCharsForDB(value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)));
            return s;
        }

        public static String ToDBString(this DateTime? value)
        {
            if (value == null) return "NULL";
            return ToDBString(value.Value);
        }

        public static String ToDBString(this int value)
        {
            string s = string.Format("'{0}'", EscapeCharsForDB(value.ToString("G", NumberFormatInfo.InvariantInfo)));
            return s;
        }

        public static String ToDBString(this short value)
        {
            string s = string.Format("'{0}'", EscapeCharsForDB(value.ToString("G", NumberFormatInfo.InvariantInfo)));
            return s;
        }

        public static String ToDBString(this string value)
        {
            if (value == null) return "NULL";
            // The exact text NULL passes through unquoted, so this method cannot produce the
            // string literal 'NULL'; any other value, including an empty one, gets quoted.
            if (value == "NULL") return value;
            string s = string.Format("'{0}'", EscapeCharsForDB(value));
            return s;
        }
    }
}
