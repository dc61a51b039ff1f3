/*
 * Checks whether remote content exists and downloads a compiled string resource file into local
 * storage, verifying that it can be read. One lazily created instance is exposed through
 * SharedInstance. DownloadStrings fetches through the platform web service, using the timeout and
 * retry count from the remote platform configuration. It writes the bytes to a temp file in a
 * localization folder, then enumerates every resource in them. Any exception on that path deletes
 * the written file and sets isStringServerResourceUnAvailable.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using Cytebex.Core.Data;
using Cytebex.Core.Extensions;
using Cytebex.Core.Logging;
using Cytebex.Core.Repository;
using Cytebex.Platform.Data;
using Cytebex.Platform.File;
using Cytebex.Platform.Web;
using CollisionOption = Cytebex.Platform.File.CollisionOption;
using IFileSystem = Cytebex.Platform.File.IFileSystem;

namespace Cytebex.Shared.ContentService
{
    public class ContentService : IContentService
    {
        /// <summary>
        /// PublicationOnly lets several threads run the factory at once on first access, but every
        /// caller gets the one instance that was stored first.
        /// </summary>
        private static readonly Lazy<IContentService> instance =
            new Lazy<IContentService>(() => { return new ContentService(); }, LazyThreadSafetyMode.PublicationOnly);

        public static IContentService SharedInstance => instance.Value;

        /// <summary>
        /// Only DownloadStrings writes this here, and only ever to true, when an exception ends a
        /// download; an unsuccessful HTTP status alone leaves it unchanged.
        /// </summary>
        public bool isStringServerResourceUnAvailable { get; set; }

        public async Task<bool> CheckContentUrl(string contentUrl)
        {
            var url = GetUrl(contentUrl);

            try
            {
                Log.Debug(LogEnum.C1372, url);

                using (var client = new HttpClient())
                using (var request = new HttpRequestMessage(HttpMethod.Head, url))
                using (var response = await client.SendAsync(request).ConfigureAwait(false))
                {
                    // ContentLength is nullable, so a response with no Content-Length header
                    // compares false, as does a zero length; only a success status with a positive
                    // length returns true.
                    return response.IsSuccessStatusCode && response.Content.Headers.ContentLength > 0;
                }
            }
            catch (HttpRequestException httpRequestException)
            {
                Log.Exception("Exception occured when checking content URL", httpRequestException);
            }
            catch (Exception ex)
            {
                Log.Exception(@"Exception occured when checking content URL " + url, ex);
            }

            return false;
        }

        public async Task<bool> DownloadStrings(string stringsUrl)
        {
            var url = GetUrl(stringsUrl);

            IFile localFile = null;
            WebResponse<HttpContent> fileResponse = null;
            var responseSuccessful = false;
            var isFileExceptionEncountered = false;

            try
            {
                Log.Debug(LogEnum.C0030, url);
                var remoteConfig = Repository.Get<IRemotePlatformConfigDAO>().RemotePlatformConfigData;
                // Reading .Value on an unset config value throws, which the general handler below
                // catches like any other failure.
                fileResponse = await ServiceUtil.Get<IWeb>().ExecuteAsync<HttpContent>(HttpMethod.Get,
                    new Uri(url),
                    CancellationToken.None,
                    TimeSpan.FromSeconds(remoteConfig.GeneralHttpRequestTimeout.Value),
                    null,
                    null,
                    remoteConfig.GeneralHttpRequestRetryCount.Value);
                responseSuccessful = fileResponse?.IsSuccessful() ?? false;

                if (responseSuccessful)
                {
                    var fileSystem = ServiceUtil.Get<IFileSystem>();

                    var content = await fileResponse.ResponseObject?.ReadAsByteArrayAsync();
                    var localStringsFilename = Path.GetFileName(url) + ".tmp";
                    var localFolder = fileSystem.LocalStorage.CreateFolder("localization",
                        CollisionOption.OpenIfExists);
                    localFile = localFolder.CreateFile(localStringsFilename,
                        CollisionOption.ReplaceExisting);

                    // The bytes reach disk before validation; the finally block removes them if
                    // the check below throws.
                    localFile.WriteAllBytes(content);

                    using (MemoryStream ms = new MemoryStream(content))
                    {
                        ResourceReader reader = new ResourceReader(ms);
                        // Walking every entry makes ResourceReader parse the whole file, so a
                        // malformed resource throws here and ends in the catch blocks instead of
                        // the success log.
                        var enumerator = reader.GetEnumerator();

                        // Try to access a resource to check if the file is corrupted
                        while (enumerator.MoveNext())
                        {
                        }

                        Log.Info(LogEnum.C1714);
                        reader.Close();
                    }
                }
                else
                {
                    Log.Error(LogEnum.C0322, fileResponse?.ResponseStatus);
                }
            }
            catch (ArgumentException ex)
            {
                Log.Exception("Failed to download strings", ex);
                isFileExceptionEncountered = true;
            }
            catch (IOException ex)
            {
                Log.Exception("Failed to download strings", ex);
                isFileExceptionEncountered = true;
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Exception("Failed to download strings", ex);
                isFileExceptionEncountered = true;
            }
            catch (Exception ex)
            {
                Log.Exception("Failed to download strings", ex);
                isFileExceptionEncountered = true;
            }
            finally
            {
                // Entered only after a handler caught an exception: it forces a false result and
                // deletes the temp file if one was created.
                if (isFileExceptionEncountered == true)
                {
                    isStringServerResourceUnAvailable = true;
                    responseSuccessful = false;
                    if (ServiceUtil.Get<IFileSystem>().FileExists(localFile?.FullPath))
                    {
                        ServiceUtil.Get<IFileSystem>().DeleteFile(localFile?.FullPath);
                    }
                }
            }
            return responseSuccessful;
        }

        private string GetUrl(string url)
        {
            // Returns its argument unchanged, so every URL is used as passed in.
            return url;
        }
    }
}
