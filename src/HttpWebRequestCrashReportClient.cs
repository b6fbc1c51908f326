/*
 * Implements ICrashReportHttpClient on HttpWebRequest. It copies the request body up in 8 KiB
 * chunks, reporting progress, then reads back at most 64 KiB of the reply. Cancelling the token
 * aborts the web request, and any failure seen while the token is cancelled leaves as
 * OperationCanceledException. Other transport errors propagate unchanged.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace TorriTec.Diagnostics
{
    /// <summary>
    /// Sends one request through HttpWebRequest. An error status is a response like any other; only a
    /// transport failure throws.
    /// </summary>
    internal sealed class HttpWebRequestCrashReportClient : ICrashReportHttpClient
    {
        /// <summary>
        /// Replies are short JSON objects, so a longer body is cut at this many bytes.
        /// </summary>
        private const int MaximumResponseBytes = 64 * 1024;

        public async Task<CrashReportHttpResponse> SendAsync(CrashReportHttpRequest request,
            IProgress<long> progress, CancellationToken cancellationToken)
        {
            HttpWebRequest web = (HttpWebRequest)WebRequest.Create(request.Uri);
            web.Method = request.Method;
            // Redirects are not followed, so a 3xx status comes back as the response itself.
            web.AllowAutoRedirect = false;
            web.ContentType = request.ContentType;
            web.Headers[HttpRequestHeader.Authorization] = "Bearer " + request.BearerToken;
            // The upload size is fixed up front, so the request stream fails when written or
            // closed if Body yields a different number of bytes.
            web.ContentLength = request.ContentLength;
            // Aborting makes the pending call fail, and the token then turns that failure into a
            // cancellation.
            using (cancellationToken.Register(web.Abort))
            {
                try
                {
                    using (Stream output = await web.GetRequestStreamAsync().ConfigureAwait(false))
                    {
                        byte[] buffer = new byte[8192];
                        long sent = 0;
                        int read;
                        // Body.Read is synchronous, while each write honours the token. Progress
                        // gets the running total: 8192, 16384, then 20000 for a 20,000-byte body.
                        while ((read = request.Body.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                            sent += read;
                            if (progress != null)
                                progress.Report(sent);
                        }
                    }
                    HttpWebResponse response;
                    // HttpWebRequest throws WebException for 4xx and 5xx statuses. When the
                    // exception carries an HTTP response, that response becomes the reply, so only
                    // failures without one escape.
                    try
                    {
                        response = (HttpWebResponse)await web.GetResponseAsync().ConfigureAwait(false);
                    }
                    catch (WebException exception) when (exception.Response is HttpWebResponse)
                    {
                        response = (HttpWebResponse)exception.Response;
                    }
                    using (response)
                    using (Stream input = response.GetResponseStream())
                    using (MemoryStream body = new MemoryStream())
                    {
                        byte[] buffer = new byte[8192];
                        int read;
                        // The cap is checked both in the loop test and in the read size. With
                        // 60,000 bytes held, the next read asks for at most 5,536, so the body
                        // never exceeds 65,536 bytes and the rest of the reply goes unread.
                        while (body.Length < MaximumResponseBytes
                            && (read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, MaximumResponseBytes - body.Length))) > 0)
                        {
                            body.Write(buffer, 0, read);
                        }
                        return new CrashReportHttpResponse
                        {
                            StatusCode = (int)response.StatusCode,
                            ContentType = response.ContentType,
                            Body = body.ToArray()
                        };
                    }
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    // The abort surfaces as an ordinary exception, so checking the token, not the
                    // exception type, is what turns it into a cancellation.
                    throw new OperationCanceledException(cancellationToken);
                }
            }
        }
    }
}
