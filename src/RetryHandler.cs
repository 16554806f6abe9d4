/*
 * Message handler that sends a request up to three times in total, returning the first success at
 * once and otherwise the last failed response.
 */
namespace RenleLio.Aquarius.DataSync
{
    public class RetryHandler : DelegatingHandler
    {
        private const int MaxRetries = 3;

        public RetryHandler(HttpMessageHandler innerHandler)
            : base(innerHandler)
        { }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpResponseMessage? response = null;
            for (int i = 0; i < MaxRetries; i++)
            {
                // Each failed response is disposed before the next attempt. An exception from
                // sending is not retried.
                response?.Dispose();
                response = await base.SendAsync(request, cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    return response;
                }
            }

            return response!;
        }
    }
}
