using System;
using System.Net.Http;
using System.Threading;

namespace MelsaVel.Source.Drivers.Athena
{
    /// <summary>
    /// The one place networking lives. Everything above this deals in byte
    /// arrays and HTTP status codes, so swapping transports should not reach
    /// past this file.
    /// </summary>
    static class AwsHttp
    {
        /// <summary>
        /// A service can take several seconds to answer a query, so the shared
        /// client never times out on its own. Each request carries its own
        /// timeout instead.
        /// </summary>
        public static HttpClient SharedClient { get; } = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
        })
        {
            // An infinite timeout stops the shared client from cutting off slow queries before the
            // per-request token does.
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };

        /// <summary>
        /// Sends the request and returns the whole body with its status code,
        /// whether or not the status is a success. Throws if nothing answered,
        /// the connection failed or we gave up waiting.
        /// </summary>
        public static (byte[], int) Send(AwsRequest request, HttpClient client)
        {
            using (var message = new HttpRequestMessage(new HttpMethod(request.Method), request.Uri))
            {
                string contentType = null;
                foreach (var pair in request.Headers)
                {
                    if (string.Equals(pair.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        contentType = pair.Value;
                        continue;
                    }
                    if (string.Equals(pair.Key, "Host", StringComparison.OrdinalIgnoreCase))
                    {
                        // .NET reads the host from the message, so the value we
                        // signed has to be put back where the wire will take it
                        // from.
                        message.Headers.Host = pair.Value;
                        continue;
                    }
                    // Headers are added without validation so values reach the wire exactly as
                    // they were signed.
                    message.Headers.TryAddWithoutValidation(pair.Key, pair.Value);
                }
                // A body is attached when it has bytes or a Content-Type was given. Content-Type
                // has to go on the content headers, because HttpClient rejects it on the request
                // headers.
                if (request.Body.Length > 0 || contentType != null)
                {
                    message.Content = new ByteArrayContent(request.Body);
                    if (contentType != null)
                        message.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                }

                // The per-request timeout stands in for the client's own timeout, which is
                // infinite. Any cancellation here is reported as a timeout.
                var timeout = new CancellationTokenSource(request.Timeout);
                try
                {
                    using (HttpResponseMessage response = client.SendAsync(message, timeout.Token).GetAwaiter().GetResult())
                    {
                        // The body is read for every status, so service errors reach the caller
                        // and can be parsed there.
                        byte[] body = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                        return (body, (int)response.StatusCode);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw new AwsException(AwsErrorKind.Transport, "The request timed out.");
                }
                catch (HttpRequestException ex)
                {
                    // Prefers the inner message, which usually names the actual socket or DNS
                    // failure rather than a generic send error.
                    throw new AwsException(AwsErrorKind.Transport, ex.InnerException?.Message ?? ex.Message);
                }
                finally
                {
                    timeout.Dispose();
                }
            }
        }
    }
}
