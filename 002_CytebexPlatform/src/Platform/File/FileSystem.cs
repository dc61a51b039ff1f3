namespace Cytebex.Platform.File
{
    /// <summary>
    /// The app's files, under the app's data folder
    /// </summary>
    public class FileSystem : IFileSystem
    {
        public const string AppLifeEventsFolderName = "AppLifeEvents";
        public const string SessionRecordsFolderName = "SessionRecords";

        private const long LowStorageBytes = 500L * 1000 * 1000;

        public IFolder LocalStorage => new Folder(Microsoft.Maui.Storage.FileSystem.AppDataDirectory);

        /// <summary>
        /// Less than a tenth of the disk, or 500 MB, is free
        /// </summary>
        public bool IsStorageMemoryLow
        {
            get
            {
                var drive = new DriveInfo(LocalStorage.FullPath);
                return drive.AvailableFreeSpace < Math.Min(drive.TotalSize / 10, LowStorageBytes);
            }
        }

        public bool FileExists(string path)
        {
            return System.IO.File.Exists(path);
        }

        public void DeleteFile(string path)
        {
            System.IO.File.Delete(path);
        }

        public byte[] ReadAllBytes(string path)
        {
            return System.IO.File.ReadAllBytes(path);
        }

        public void AppendToFile(string path, IEnumerable<string> lines)
        {
            System.IO.File.AppendAllLines(path, lines);
        }

        public string WriteSR(string folderName, string fileName, byte[] content)
        {
            var file = LocalStorage.CreateFolder(folderName, CollisionOption.OpenIfExists).CreateFile(fileName, CollisionOption.ReplaceExisting);
            file.WriteAllBytes(content);
            return file.FullPath;
        }

        public string WriteLog(string folderName, string fileName, string content)
        {
            var path = Path.Combine(LocalStorage.CreateFolder(folderName, CollisionOption.OpenIfExists).FullPath, fileName);
            System.IO.File.WriteAllText(path, content);
            return path;
        }
    }
}
