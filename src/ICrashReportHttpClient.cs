/*
 * Sends one crash-report request and returns its reply; progress receives the running count of
 * body bytes sent.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorriTec.Diagnostics
{
    internal interface ICrashReportHttpClient
    {
        Task<CrashReportHttpResponse> SendAsync(CrashReportHttpRequest request, IProgress<long> progress,
            CancellationToken cancellationToken);
    }
}
