/*
 * Serializes a name-value collection into a URL-encoded query string, joining pairs with '&' and
 * repeating the key for each of a key's values.
 */
using System.Collections.Specialized;
using System.Text;
using System.Web;

namespace AlviZa.Common
{
	/// <summary>
	/// Builds a URL-encoded query string from a name value collection.
	/// </summary>
	public static class NameValueCollectionExtensions
	{
		/// <summary>
		/// Null or empty collections give an empty string; e.g. a=1 with b holding 2 and 3 yields
		/// a=1&amp;b=2&amp;b=3.
		/// </summary>
		public static string ToUtf8String(this NameValueCollection collection)
		{
			int keyCount = collection?.Count ?? 0;
			if (keyCount == 0)
				return string.Empty;

			StringBuilder builder = new StringBuilder();

			// AllKeys collection contains a null key!
			for (int i = 0; i < keyCount; i++)
			{
				string key = collection.GetKey(i);

				key = HttpUtility.UrlEncode(key);
				// A null key emits its values without any name= prefix.
				string prefix = (key != null) ? (key + "=") : string.Empty;

				string[] values = collection.GetValues(i);

				if (builder.Length > 0)
				{
					builder.Append('&');
				}

				// A key without values still emits its bare prefix, such as 'a='.
				if (values == null || values.Length == 0)
				{
					builder.Append(prefix);
				}
				else if (values.Length == 1)
				{
					builder.Append(prefix);
					var value = values[0];
					value = HttpUtility.UrlEncode(value);
					builder.Append(value);
				}
				else
				{
					for (int j = 0; j < values.Length; j++)
					{
						if (j > 0)
						{
							builder.Append('&');
						}
						builder.Append(prefix);
						var value = values[j];
						value = HttpUtility.UrlEncode(value);
						builder.Append(value);
					}
				}
			}
			return builder.ToString();
		}
	}
}
