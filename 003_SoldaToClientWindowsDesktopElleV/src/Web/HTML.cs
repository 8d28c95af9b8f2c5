/*
 * Downloads a page's markup with RaltezaWebClient, with Timeout set to 5000, and extracts the img
 * tags from it as raw text.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.Web {
    public class HTML {
        private string _htmlCode;

        public bool Fetch(string url) {
            try {
                _htmlCode = new RaltezaWebClient { Timeout = 5000}.DownloadString(url);
            }
            catch (Exception) {
                // A failed download also clears any page fetched earlier, so GetImages never works
                // on stale markup.
                _htmlCode = null;
            }
            return _htmlCode != null;
        }

        /// <summary>
        /// Needs a successful Fetch first: with _htmlCode null, Regex.Matches throws
        /// ArgumentNullException. Matching ignores case, and each whole tag is returned, such as
        /// &lt;IMG src="a.png"&gt;.
        /// </summary>
        public List<String> GetImages() {
            List<String> list = new List<string>();
            Regex reg = new Regex(@"<(img)\b[^>]*>",
                                  RegexOptions.IgnoreCase);
            MatchCollection mc = reg.Matches(_htmlCode);
            for (int i = 0, l = mc.Count; i < l; i++) {
                list.Add(mc[i].Value);
            }
            return list;
        }
    }
}
