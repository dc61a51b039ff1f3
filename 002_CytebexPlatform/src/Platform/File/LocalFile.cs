namespace Cytebex.Platform.File
{
    public class LocalFile : IFile
    {
        public LocalFile(string fullPath)
        {
            FullPath = fullPath;
        }

        public string Name => Path.GetFileName(FullPath);

        public string FullPath { get; }

        public FileInfo FileInfo => new(FullPath);

        public void WriteAllBytes(byte[] bytes)
        {
            System.IO.File.WriteAllBytes(FullPath, bytes);
        }
    }
}
