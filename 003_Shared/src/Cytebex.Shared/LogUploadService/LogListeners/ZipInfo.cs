/*
 * Pairs a file name with its zip content bytes, both set by the constructor and settable later.
 */
namespace Cytebex.Shared.LogUploadService.LogListeners;

public class ZipInfo
{
    public ZipInfo(string filename, byte[] data)
    {
        this.ZipFileName = filename;
        this.ZipContentData = data;
    }

    public string ZipFileName { get; set; }

    public byte[] ZipContentData { get; set; }
}
