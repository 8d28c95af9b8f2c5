using System;

namespace AlviZa.HttpClientBLL.Types
{
    /// <summary>The MIME type of a file, from its extension, as the system registers it.</summary>
    public static class ContentTypes
    {
        public static string Lookup(string path)
        {
            return System.Web.MimeMapping.GetMimeMapping(string.IsNullOrEmpty(path) ? "file" : path);
        }
    }
}
