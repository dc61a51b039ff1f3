/*
 * Contract for string downloads and content URL checks, each returning a boolean asynchronously.
 */
using System.Threading.Tasks;

namespace Cytebex.Shared.ContentService
{
    public interface IContentService
    {
        Task<bool> DownloadStrings(string stringsUrl);

        bool isStringServerResourceUnAvailable { get; set; }

        Task<bool> CheckContentUrl(string contentUrl);
    }
}
