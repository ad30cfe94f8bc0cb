using System;

namespace Ixnevik.Apotheke.XTplus.Framework.Util
{
    public static class UriExtensions
    {
        /// <summary>
        /// Hängt einen relativen Pfad an eine Basis-URL (http oder file) an, getrennt durch genau ein '/'.
        /// </summary>
        public static Uri Append(this Uri baseUri, string relativePath)
        {
            return new Uri(baseUri.AbsoluteUri.TrimEnd('/') + "/" + relativePath.TrimStart('/'));
        }
    }
}
