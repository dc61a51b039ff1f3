/*
 * Binds a host to a public key hash for certificate pinning, cutting the host from the given URL
 * once at construction.
 */
using System;

namespace Cytebex.Platform.Web
{
	public class PinnedCertificate
    {
        public PinnedCertificate(string url, string publicKeyHash)
        {
            Domain = GetDomain(url);
            PublicKeyHash = publicKeyHash;
        }

        public string Domain { get;}

        public string PublicKeyHash { get; }

        private string GetDomain(string url)
        {
            if (url == null)
            {
                return null;
            }
            url = url.Replace("https://", string.Empty);
            int index = url.IndexOf('/');
            if (index != -1)
            {
                url = url.Substring(0, index);
            }
            return url;
        }
    }
}
