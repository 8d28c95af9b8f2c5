using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace AlviZa.Common
{
    public static class StringExtensions
    {
        /// <summary>
        /// Removes all non alpha-numeric characters from the given string using a regex
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string RemoveAllNonAlphaNumericCharacters(this string text)
        {
            // Create  a regular expression to check for any digit or letter contained in the given text
            Regex regex = new Regex("[^a-zA-Z0-9 -]");

            // Remove any non alpha-numeric characters from the text
            return regex.Replace(text, "");
        }

        /// <summary>
        /// Descriptions are cached for each enum type and value, so reflection runs once per
        /// distinct value, including flag combinations.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, ConcurrentDictionary<Enum, string>> EnumDescriptionValues = new ConcurrentDictionary<Type, ConcurrentDictionary<Enum, string>>();
        public static string GetDescription(this Enum evalue)
        {
            return EnumDescriptionValues
                .GetOrAdd(evalue.GetType(), key => new ConcurrentDictionary<Enum, string>())
                .GetOrAdd(evalue, value =>
                    {
                        // Combined flag values format as "A, B". Each name is looked up on its own
                        // and the results are joined again with ", ".
                        string[] valueStrings = value.ToString().Split(new [] { ',' });
                        string[] descriptions = new string[valueStrings.Length];

                        for (int i = 0; i < valueStrings.Length; i++)
                        {
                            var fieldInfo = value.GetType().GetField(valueStrings[i].Trim());
                            DescriptionAttribute[] attributes = fieldInfo != null ?
                                (DescriptionAttribute[])fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false) :
                                new DescriptionAttribute[0];

                            descriptions[i] = attributes.Length > 0 ?
                                attributes[0].Description :
                                valueStrings[i].Trim();
                        }

                        return string.Join(", ", descriptions);
                    });
        }
    }
}
