// Stand-in for Javax.Net.Ssl (Android): the exception Android's TLS stack throws on a failed handshake.
namespace Javax.Net.Ssl
{
    public class SSLHandshakeException : Java.Lang.Exception
    {
    }
}
