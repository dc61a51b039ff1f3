namespace Cytebex.Platform.Web
{
    public static class HttpRequestMessageExtensions
    {
        private static readonly HttpRequestOptionsKey<TimeSpan> TimeoutKey = new("RequestTimeout");

        /// <summary>
        /// Sets the time this request may take, applied by <see cref="TimeoutHandler"/>
        /// </summary>
        public static void SetTimeout(this HttpRequestMessage request, TimeSpan timeout)
        {
            request.Options.Set(TimeoutKey, timeout);
        }

        internal static TimeSpan? GetTimeout(this HttpRequestMessage request)
        {
            return request.Options.TryGetValue(TimeoutKey, out var timeout) ? timeout : null;
        }
    }
}
