namespace Cytebex.Platform.Web
{
    /// <summary>
    /// Applies the timeout set on each request with <see cref="HttpRequestMessageExtensions.SetTimeout"/>:
    /// when it runs out the request is cancelled and a <see cref="TimeoutException"/> is thrown
    /// </summary>
    public class TimeoutHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var timeout = request.GetTimeout();
            if (timeout.HasValue)
            {
                timeoutSource.CancelAfter(timeout.Value);
            }

            try
            {
                return await base.SendAsync(request, timeoutSource.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException($"No response within {timeout}");
            }
        }
    }
}
