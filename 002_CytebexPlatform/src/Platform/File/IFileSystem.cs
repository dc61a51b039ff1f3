namespace Cytebex.Platform.File
{
    /// <summary>
    /// The app's files, under its local storage folder
    /// </summary>
    public interface IFileSystem
    {
        IFolder LocalStorage { get; }

        bool IsStorageMemoryLow { get; }

        bool FileExists(string path);

        void DeleteFile(string path);

        byte[] ReadAllBytes(string path);

        void AppendToFile(string path, IEnumerable<string> lines);

        /// <summary>
        /// Writes a session record file into the folder of local storage
        /// </summary>
        /// <returns>The file's absolute path</returns>
        string WriteSR(string folderName, string fileName, byte[] content);

        /// <summary>
        /// Writes a text file into the folder of local storage
        /// </summary>
        /// <returns>The file's absolute path</returns>
        string WriteLog(string folderName, string fileName, string content);
    }
}
