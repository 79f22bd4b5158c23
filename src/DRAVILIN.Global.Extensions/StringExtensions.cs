namespace DRAVILIN.Global.Extensions
{
    using System;

    public static class StringExtensions
    {
        /// <summary>
        /// Removes the prefix once from the start of the value, where the value starts with it
        /// </summary>
        public static string TrimStart(this string value, string prefix)
        {
            return value.StartsWith(prefix, StringComparison.Ordinal) ? value.Substring(prefix.Length) : value;
        }

        /// <summary>
        /// True only for what Convert.ToInt32 then accepts
        /// </summary>
        public static bool IsNumeric(this string value)
        {
            return int.TryParse(value, out _);
        }
    }
}
