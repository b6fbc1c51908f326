/*
 * Holds everything one crash-report upload needs for ICrashReportHttpClient.SendAsync: the method,
 * target, bearer token, content type, and a body stream with its declared length. All of these are
 * fixed at construction.
 */
using System;
using System.IO;

namespace TorriTec.Diagnostics
{
    internal sealed class CrashReportHttpRequest
    {
        internal readonly string Method;
        internal readonly Uri Uri;
        internal readonly string BearerToken;
        internal readonly string ContentType;
        /// <summary>
        /// The HttpWebRequest client reads this stream from its current position to the end, and
        /// never rewinds or disposes it.
        /// </summary>
        internal readonly Stream Body;
        internal readonly long ContentLength;

        internal CrashReportHttpRequest(string method, Uri uri, string bearerToken, string contentType,
            Stream body, long contentLength)
        {
            Method = method;
            Uri = uri;
            BearerToken = bearerToken;
            ContentType = contentType;
            Body = body;
            ContentLength = contentLength;
        }
    }
}
