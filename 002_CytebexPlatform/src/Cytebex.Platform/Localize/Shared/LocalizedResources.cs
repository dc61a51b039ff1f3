/*
 * Looks up localized strings from file-based .resources in one directory through a single shared
 * instance. OnResourceUpdate must run before any lookup returns text. It promotes downloaded
 * ".tmp" files over existing ones, sets the culture and builds a new ResourceManager. Both the
 * indexer and the update lock on the instance, so a lookup waits while files are being swapped.
 */
using System;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Threading;
using Cytebex.Core.Extensions;
using Cytebex.Core.Logging;

namespace Cytebex.Platform.Localize
{
    public class LocalizedResources : IStringLookup
    {
        /// <summary>
        /// Suffix that marks a downloaded file still waiting to replace its live copy.
        /// </summary>
        public const string TempFileExtension = ".tmp";

        private static Lazy<LocalizedResources> instance = new Lazy<LocalizedResources>(() =>
        {
            return new LocalizedResources();
        }, LazyThreadSafetyMode.PublicationOnly);

        private const string DEFAULT_LANGUAGE = "en";

        public static LocalizedResources SharedInstance => instance.Value;
        private volatile ResourceManager ResourceManager;
        /// <summary>
        /// Static and publicly settable, and passed to every GetString call, so setting it anywhere
        /// changes all lookups.
        /// </summary>
        public static CultureInfo CurrentCultureInfo { get; set; }

        private LocalizedResources()
        {
        }

        public string this[string key]
        {
            get
            {
                // Returns null instead of throwing before the first update or for an empty key.
                if (ResourceManager == null || string.IsNullOrEmpty(key)) return null;
                lock (this)
                {
                    try
                    {
                        return ResourceManager.GetString(key, CurrentCultureInfo);
                    }
                    catch (Exception e)
                    {
                        // A failed lookup is logged and returns null, the same result as a missing
                        // key.
                        Log.Exception($"Error retrieving resource string \"{key}\" for locale: {CurrentCultureInfo.Name}", e);
                        return null;
                    }
                }
            }
        }

        public void OnResourceUpdate(string baseName, string resourceDir, string language)
        {
            // disable concurrency
            lock (this)
            {
                // Releases open file handles so the files can be deleted and replaced below.
                if (ResourceManager != null)
                {
                    // Unlock the existing .resources, in case it's open
                    ResourceManager.ReleaseAllResources();
                }

                // A null language falls back to "en". An unknown name throws from the CultureInfo
                // constructor and leaves the lock before a new manager is built.
                CurrentCultureInfo = new CultureInfo(language ?? DEFAULT_LANGUAGE);

                // if downloads were received then prepare resources for use
                ReplaceResourcesIfRequired(resourceDir);

                ResourceManager = ResourceManager.CreateFileBasedResourceManager(baseName, resourceDir, null);
            }
        }

        /// <summary>
        /// Replace all temporary resources
        /// </summary>
        /// <param name="resourceDir"></param>
        private void ReplaceResourcesIfRequired(string resourceDir)
        {
            // Returns full paths, so the renamed target stays in the same directory.
            var files = Directory.GetFiles(resourceDir);
            foreach (var filename in files)
            {
                // For example, "Strings.fr.resources.tmp" replaces "Strings.fr.resources".
                if (filename.EndsWith(TempFileExtension))
                {
                    // this is a temp file
                    var newFilename = filename.Replace(TempFileExtension, string.Empty);
                    try
                    {
                        // File.Copy without overwrite throws if the target exists, so the old file
                        // is deleted first.
                        if (System.IO.File.Exists(newFilename))
                        {
                            System.IO.File.Delete(newFilename);
                        }
                        System.IO.File.Copy(filename, newFilename);
                        // The temp file is removed only after the copy succeeds, so a failed copy
                        // leaves it for the next update.
                        System.IO.File.Delete(filename);
                    }
                    catch (IOException e)
                    {
                        // An IOException skips this file and the loop continues; other exception
                        // types propagate.
                        Log.Exception("Exception while replacing existing resource files with the downloaded resources", e);
                    }
                }
            }
        }
    }
}
