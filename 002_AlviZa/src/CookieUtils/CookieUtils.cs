/*
 * Snapshots the cookies held by a CookieContainer, renders them as text and reports what differs
 * between two snapshots. GetCookies flattens the container's internal per-domain table into a
 * list. Compare then matches old and new lists by name, domain and path through
 * CookieEqualityComparer to report added and removed cookies. It uses CookieEquals to spot matched
 * cookies whose other attributes changed, and formats results with Print and CookieChanges. Every
 * text builder starts from null and appends, so a result with nothing to report comes back as null
 * rather than an empty string.
 */
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Net;
using System.Reflection;

namespace AlviZa.CookieUtils
{
    /// <summary>
    /// Treats two cookies as the same cookie when name, domain and path match, ignoring value and
    /// expiry, so Except in Compare finds cookies by identity rather than by content.
    /// </summary>
    public class CookieEqualityComparer : IEqualityComparer<Cookie>
    {
        public bool Equals(Cookie x, Cookie y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            return x.Name == y.Name && x.Domain == y.Domain && x.Path == y.Path;
        }

        /// <summary>
        /// Combines the three key fields with the multiply-by-23-and-add pattern in unchecked
        /// arithmetic, so overflow wraps instead of throwing; a null path contributes 0, while name
        /// and domain are hashed directly.
        /// </summary>
        public int GetHashCode(Cookie obj)
        {
            if (obj == null) return 0;
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + obj.Name.GetHashCode();
                hash = hash * 23 + obj.Domain.GetHashCode();
                hash = hash * 23 + (obj.Path?.GetHashCode() ?? 0);
                return hash;
            }
        }
    }

    public class Utils
    {
        /// <summary>
        /// Reads the container's non-public m_domainTable field by reflection as a Hashtable keyed
        /// by domain, enumerates each entry's Values property, and adds every cookie from the items
        /// that are CookieCollection, skipping other item types. Cookies are added as found, with
        /// no de-duplication.
        /// </summary>
        public static List<Cookie> GetCookies(CookieContainer container)
        {
            List<Cookie> cookies = new List<Cookie>();

            Hashtable table = (Hashtable)container.GetType().InvokeMember("m_domainTable",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField,
                null,
                container,
                new object[] { });
            foreach (DictionaryEntry element in table)
            {
                string domain = (string)element.Key;
                foreach (object item in (ICollection)element.Value.GetType().GetProperty("Values").GetValue(element.Value))
                {
                    CookieCollection cookies2 = item as CookieCollection;
                    if (cookies2 != null)
                    {
                        foreach (Cookie cookie in cookies2)
                        {
                            cookies.Add(cookie);
                        }
                    }
                }
            }
            return cookies;
        }

        /// <summary>
        /// Compares the attributes outside the name/domain/path key; Compare calls it only on pairs
        /// already matched by that key, so a false result marks a modified cookie.
        /// </summary>
        private static bool CookieEquals(Cookie c1, Cookie c2)
        {
            return c1.Value == c2.Value 
                && c1.Comment == c2.Comment 
                && c1.CommentUri == c2.CommentUri 
                && c1.Discard == c2.Discard 
                && c1.Expires == c2.Expires 
                && c1.HttpOnly == c2.HttpOnly 
                && c1.Secure == c2.Secure 
                && c1.Version == c2.Version;
        }
        /// <summary>
        /// Concatenates one bracketed line per cookie; an empty list returns null.
        /// </summary>
        public static string Print(List<Cookie> cookies)
        {
            string txt = null;
            foreach (Cookie cookie in cookies)
            {
                txt += Print(cookie);
            }
            return txt;
        }

        public static string Expires(Cookie cookie)
        {
            // An unset Expires stays at default(DateTime), so cookies without an expiry print an
            // empty field instead of the minimum date.
            if (cookie.Expires != default)
                return $"{cookie.Expires:yyyy-MM-dd HH:mm:ss}";
            return string.Empty;
        }

        public static string Print(Cookie cookie)
        {
            string txt = null;

            // Name, domain, path, value and expiry are always printed; the attributes below are
            // appended only when they hold a non-default value.
            txt += $"\n [ Name: {cookie.Name}, Domain: {cookie.Domain}, Path: {cookie.Path}, Value: {cookie.Value}";

            txt += $", Expires: {Expires(cookie)}";
            
            if (!string.IsNullOrEmpty(cookie.Comment))
                txt += $", Comment: {cookie.Comment}";
            if(!string.IsNullOrEmpty(cookie.Port))
                txt += $", Port: {cookie.Port}";
            if(cookie.CommentUri != null)
                txt += $", CommentUri: {cookie.CommentUri}";
            if (cookie.Discard)
                txt += $", Discard: {cookie.Discard}";
            if (cookie.HttpOnly)
                txt += $", HttpOnly: {cookie.HttpOnly}";
            if (cookie.Secure)
                txt += $", Secure: {cookie.Secure}";
            if (cookie.Version != 0)
                txt += $", Version: {cookie.Version}";

            txt += " ]";
            return txt;
        }

        /// <summary>
        /// Builds up to three sections, each header written only when it has entries: added (key
        /// only in new), removed (key only in old) and modified (key in both, other attributes
        /// differ). Returns null when the lists match.
        /// </summary>
        public static string Compare(List<Cookie> oldCookies, List<Cookie> newCookies)
        {
            string txt = null;

            var comparer = new CookieEqualityComparer();

            // Added
            var added = newCookies.Except(oldCookies, comparer).ToList();
            // Except yields distinct elements by the comparer's key, so two new cookies sharing
            // name, domain and path are listed as added only once.
            if (added.Count > 0)
            {
                txt += "\nAdded Cookies:";
                foreach (var cookie in added) {
                    txt += Print(cookie);
                }
            }

            // Removed
            var removed = oldCookies.Except(newCookies, comparer).ToList();
            if (removed.Count > 0)
            {
                txt += "\nRemoved Cookies:";
                foreach (var cookie in removed)
                {
                    txt += Print(cookie);
                }
            }

            // Changed
            bool modifiedCookiesFirst = true;
            // Each old cookie is paired with the first new cookie sharing its key; old cookies
            // without a match were already reported as removed and are passed over by the null
            // check.
            foreach (var oldCookie in oldCookies)
            {
                var newCookie = newCookies.FirstOrDefault(c =>
                    c.Name == oldCookie.Name &&
                    c.Domain == oldCookie.Domain &&
                    c.Path == oldCookie.Path);

                if (newCookie != null && !CookieEquals(oldCookie, newCookie))
                {
                    // The flag writes the Modified header once, just before the first changed
                    // cookie.
                    if (modifiedCookiesFirst)
                    {
                        txt += "\nModified Cookies:";
                        modifiedCookiesFirst = false;
                    }

                    txt += CookieChanges(oldCookie, newCookie);
                }
            }
            return txt;
        }

        /// <summary>
        /// Value is always shown, followed by " =&gt; new value" only when it differs; every other
        /// attribute appears only when old and new differ, as "old =&gt; new". For example, value a
        /// changing to b with all else equal ends in ", Value: a =&gt; b ]".
        /// </summary>
        private static string CookieChanges(Cookie oldCookie, Cookie newCookie)
        {
            string txt = null;
            txt += $"\n [ Name: {oldCookie.Name}, Domain: {oldCookie.Domain}, Path: {oldCookie.Path}";
            txt += $", Value: {oldCookie.Value}" + (oldCookie.Value == newCookie.Value ? string.Empty : $" => {newCookie.Value}");
            
            if (oldCookie.Expires != newCookie.Expires)
                txt += $", Expires: {Expires(oldCookie)} => {Expires(newCookie)}";
            if (oldCookie.Comment != newCookie.Comment) 
                txt += $", Comment: {oldCookie.Comment} => {newCookie.Comment}";
            if (oldCookie.CommentUri != newCookie.CommentUri)
                txt += $", CommentUri: {oldCookie.CommentUri} => {newCookie.CommentUri}";
            if (oldCookie.Discard != newCookie.Discard)
                txt += $", Discard: {oldCookie.Discard} => {newCookie.Discard}";
            if (oldCookie.HttpOnly != newCookie.HttpOnly)
                txt += $", HttpOnly: {oldCookie.HttpOnly} => {newCookie.HttpOnly}";
            if (oldCookie.Port != newCookie.Port)
                txt += $", Port: {oldCookie.Port} => {newCookie.Port}";
            if (oldCookie.Secure != newCookie.Secure)
                txt += $", Secure: {oldCookie.Secure} => {newCookie.Secure}";
            if (oldCookie.Version != newCookie.Version)
                txt += $", Version: {oldCookie.Version} => {newCookie.Version}";

            txt += " ]";
            return txt;
        }
    }
}
