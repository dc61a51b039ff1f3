/*
 * Keeps a string-to-string dictionary in memory and persists it as a binary file in a .store
 * directory, with temp and backup copies beside the primary file. Load must run before the indexer
 * is read. It may first move an old iOS storage directory, then tries the primary, temp and backup
 * files in that order, falling back to an empty dictionary. Save writes the whole dictionary to
 * the temp file, copies the old primary to the backup, then copies the temp over the primary.
 * Loading progress and errors are appended to InitLog as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Cytebex.Core.Extensions;
using Cytebex.Core.Logging;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace Cytebex.Shared.Data.Storage
{
    public class FileStorage
    {
        private const string StorageDirectoryName = ".store";
        private const string PrimaryFileName = "storage.dat";
        private const string TempFileName = "storage.tmp";
        private const string BackupFileName = "storage.backup";

        private Dictionary<string, string> properties;

        /// <summary>
        /// Declared before the paths below because static initializers run in textual order and
        /// iOSLegacyStoragePath reads it.
        /// </summary>
        private static MauiFileSystem mauiFileSystem = new MauiFileSystem();
        private static readonly string iOSLegacyStoragePath = Path.Combine(mauiFileSystem.AppDataDirectory, StorageDirectoryName);
        /// <summary>
        /// Removes every "/Documents" occurrence, e.g. /Users/a/Documents becomes /Users/a, so the
        /// primary file is /Users/a/.store/storage.dat.
        /// </summary>
        private static readonly string documentDirectoryPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments).Replace("/Documents", string.Empty);
        /// <summary>
        /// Not readonly because RelocateLocalStorage points these three paths at the legacy
        /// directory when relocation fails; StorageDirectoryPath keeps the new location.
        /// </summary>
        private static string primaryfilePath = Path.Combine(documentDirectoryPath, StorageDirectoryName, PrimaryFileName);
        private static string tempFilePath = Path.Combine(documentDirectoryPath, StorageDirectoryName, TempFileName);
        private static string backupFilePath = Path.Combine(documentDirectoryPath, StorageDirectoryName, BackupFileName);
        public static readonly string StorageDirectoryPath = Path.Combine(documentDirectoryPath, StorageDirectoryName);

        public static FileStorage SharedInstance
        {
            get { return instance.Value; }
        }

        private static readonly Lazy<FileStorage> instance =
            new Lazy<FileStorage>(() => { return new FileStorage(); }, LazyThreadSafetyMode.PublicationOnly);

        private FileStorage()
        {
        }

        public string this[string key]
        {
            get
            {
                // Reads throw until Load has assigned the dictionary; a missing key returns null
                // rather than throwing.
                if (this.properties == null)
                {
                    throw new InvalidOperationException("Cannot access stored data before it has been loaded");
                }

                string value;
                lock (this)
                {
                    if (!this.properties.TryGetValue(key, out value))
                    {
                        return null;
                    }
                }

                return value;
            }

            set
            {
                lock (this)
                {
                    this.properties[key] = value;
                }
            }
        }

        /// <summary>
        /// Only appended to, never cleared here, so a second Load adds to the first run's text.
        /// </summary>
        public string InitLog{get; private set;}

        public void Load(bool iOS = false)
        {
            // Relocation runs before any path is read so that, on failure, the fallback paths it
            // sets are the ones loaded below.
            if (iOS && Directory.Exists(iOSLegacyStoragePath))
            {
                RelocateLocalStorage();
            }

            var swatch = DateTimeOffset.UtcNow;
            Dictionary<string, string> loadedProperties = null;

            InitLog += "Loading local db > ";

            if (File.Exists(primaryfilePath))
            {
                loadedProperties = LoadFromFile(primaryfilePath);
                if (loadedProperties != null)
                {
                    InitLog += "Loaded local db from the primary file";
                }
            }

            // Save writes the temp file completely before copying it over the primary, so the temp
            // may hold newer data if that copy failed.
            if (loadedProperties == null && File.Exists(tempFilePath))
            {
                loadedProperties = LoadFromFile(tempFilePath);
                if (loadedProperties != null)
                {
                    InitLog += "Loaded local db from the temp file";
                }
            }

            if (loadedProperties == null && File.Exists(backupFilePath))
            {
                loadedProperties = LoadFromFile(backupFilePath);
                if (loadedProperties != null)
                {
                    InitLog += "Loaded local db from the backup file";
                }
            }

            // Only the directory is created; no file is written until Save, so a later Load
            // without a Save starts empty again.
            if (loadedProperties == null)
            {
                new FileInfo(primaryfilePath).Directory.Create();
                loadedProperties = new Dictionary<string, string>();
                InitLog += "Failed to load local db, started a new file";
            }

            InitLog += $" in {(DateTimeOffset.UtcNow - swatch).TotalMilliseconds} ms";
            this.properties = loadedProperties;
        }

        public bool Save()
        {
            string finalPath = FileStorage.primaryfilePath;
            string tempPath = FileStorage.tempFilePath;
            // Taken outside the lock; if Load has not run this is null, the LINQ Count below
            // throws inside the try, and Save returns false.
            Dictionary<string, string> localProperty = properties;
            lock (this)
            {
                try
                {
                    using (var stream = new FileStream(tempPath, FileMode.Create))
                    using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8))
                    {
                        // The count covers only pairs with both key and value set, matching the
                        // pairs written below, because LoadFromFile reads exactly that many. Each
                        // string gets BinaryWriter's UTF-8 length prefix.
                        writer.Write(localProperty.Count(kvp => kvp.Key != null && kvp.Value != null));
                        foreach (var kvp in localProperty)
                        {
                            if ((kvp.Key != null) && (kvp.Value != null))
                            {
                                writer.Write(kvp.Key);
                                writer.Write(kvp.Value);
                            }
                            else if (kvp.Key == null)
                            {
                                Log.Error(LogEnum.C0537, kvp.Value);
                            }
                            else if (kvp.Value == null)
                            {
                                Log.Error(LogEnum.C0538, kvp.Key);
                            }
                        }

                        writer.Flush();
                        writer.Close();
                    }

                    // The previous primary becomes the backup before being overwritten, so after a
                    // successful save the backup holds the prior state.
                    if (File.Exists(finalPath))
                    {
                        File.Copy(finalPath, backupFilePath, true);
                    }
                    File.Copy(tempPath, finalPath, true);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception("Error writing dictionary to file", ex);
                }
            }
            return false;
        }

        private bool RelocateLocalStorage()
        {
            InitLog += "Relocating local storage > ";

            var fileInfo = new DirectoryInfo(iOSLegacyStoragePath);
            var legacyFiles = fileInfo.GetFiles();
            // An empty legacy directory counts as a failed relocation, as does any single failed
            // copy.
            var copied = legacyFiles.Length > 0;

            Directory.CreateDirectory(StorageDirectoryPath);
            foreach(var file in legacyFiles)
            {
                var targetFile = Path.Combine(StorageDirectoryPath, file.Name);
                try{
                    file.CopyTo(targetFile, true);
                }catch(Exception ex)
                { 
                    copied = false;
                    InitLog += $"Failed to copy {file.Name} due to {ex.Message} > ";
                }
            }

            if(copied)
            {
                InitLog += "Files relocated successfully > ";
            }
            else
            {
                InitLog += "Relocation failed > ";
                // Fallback for the paths if relocation fails
                primaryfilePath = Path.Combine(iOSLegacyStoragePath, PrimaryFileName);
                tempFilePath = Path.Combine(iOSLegacyStoragePath, TempFileName);
                backupFilePath = Path.Combine(iOSLegacyStoragePath, BackupFileName);

                return false;
            }

            try{
                
                // Runs only after every file copied; a failure here is logged, but the method
                // still reports success.
                fileInfo.Delete(true);
                InitLog += "Legacy directory deleted > ";
            }catch(Exception ex)
            {
                InitLog += ("Failed to delete legacy directory (" + ex.Message + ") > ");
            }

            return true;
        }

        private Dictionary<string, string> LoadFromFile(string path)
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();

            try{
                using (var stream = new FileStream(path, FileMode.OpenOrCreate))
                using (var reader = new BinaryReader(stream, Encoding.UTF8))
                {
                    // An empty file returns null so Load tries the next candidate.
                    if (stream.Length > 0)
                    {
                        var capacity = reader.ReadInt32();

                        InitLog += $"Loading {capacity} entries > ";

                        // A negative count skips the loop and yields an empty dictionary. A
                        // truncated file throws EndOfStreamException and a repeated key makes Add
                        // throw; both are caught and return null.
                        for (var i = 0; i < capacity; i++)
                        {
                            var key = reader.ReadString();
                            var value = reader.ReadString();

                            properties.Add(key, value);
                        }
                    }
                    else
                    {
                        InitLog += "Error: File is empty [" + Path.GetFileName(path) + "] > ";
                        return null;
                    }
                }

                return properties;
            }catch(Exception ex)
            {
                InitLog += "Exception reading dictionary from file: " + ex.ToString() + " > ";
            }

            return null;
        }
    }

    public class MauiFileSystem : Microsoft.Maui.Storage.IFileSystem
    {
        public string CacheDirectory {
            get 
            {
                // When DeviceInfo reports an unknown platform, a fixed path is returned instead of
                // querying the MAUI FileSystem; AppDataDirectory does the same.
                if(DeviceInfo.Platform == DevicePlatform.Unknown){
                    return "c:/Temp";
                }
                return FileSystem.CacheDirectory;
            }
        }

        public string AppDataDirectory {
            get { 
                if(DeviceInfo.Platform == DevicePlatform.Unknown){
                    return "c:/Temp";
                }
                return FileSystem.AppDataDirectory;
            }
        }

        public Task<bool> AppPackageFileExistsAsync(string filename)
        {
            // Always throws; only OpenAppPackageFileAsync forwards to the MAUI FileSystem.
            throw new NotSupportedException(); 
        }

        public Task<Stream> OpenAppPackageFileAsync(string filename)
        {
            return FileSystem.OpenAppPackageFileAsync(filename);
        }
    }
}
