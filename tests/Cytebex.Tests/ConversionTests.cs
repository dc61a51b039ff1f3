using Cytebex.Core.Extensions;

namespace Cytebex.Tests;

public class ConversionTests
{
    [Fact]
    public void HexTextRoundTripsWithAndWithoutSeparatorsAndPrefix()
    {
        byte[] frame = { 0x10, 0x06, 0x86, 0x09, 0xff };

        Assert.Equal("10 06 86 09 ff", frame.AsHexString(" "));
        Assert.Equal("10068609ff", frame.AsHexString(string.Empty));
        Assert.Equal(frame, "10 06  86 09 ff ".HexStringAsByteArray());
        Assert.Equal(0x60, "0x60".HexStringAsByte());
        Assert.Equal(0x60, ("0x" + ((byte)0x60).AsHexString(false)).HexStringAsByte());
        Assert.Equal("0309", ((ushort)777).AsHexString());
    }

    [Fact]
    public void UrlSafeBase64RoundTripsEveryPaddingLength()
    {
        for (var length = 0; length < 6; length++)
        {
            var bytes = Enumerable.Range(0, length).Select(i => (byte)(0xfb + i)).ToArray();
            var text = bytes.Base64UrlSafeEncode();

            Assert.DoesNotContain('+', text);
            Assert.DoesNotContain('/', text);
            Assert.DoesNotContain('=', text);
            Assert.Equal(bytes, text.Base64UrlSafeDecode());
        }
    }
}
