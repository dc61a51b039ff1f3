/*
 * Pairs HTTP response headers with response content in one read-only object set by the
 * constructor.
 */
using System.Net.Http.Headers;
using System.Net.Http;

namespace Cytebex.Platform.Web
{
	public class HttpContentWithHeaders
	{
		public HttpContent Content { get; }
        public HttpResponseHeaders Headers { get; }
		public HttpContentWithHeaders(HttpResponseHeaders headers, HttpContent content)
		{
            this.Headers = headers;
            this.Content = content;
		}
	}
}
