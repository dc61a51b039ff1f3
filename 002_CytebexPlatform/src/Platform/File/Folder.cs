namespace Cytebex.Platform.File
{
    public class Folder : IFolder
    {
        public Folder(string fullPath)
        {
            FullPath = Directory.CreateDirectory(fullPath).FullName;
        }

        public string FullPath { get; }

        public IFolder CreateFolder(string name, CollisionOption option)
        {
            var path = Path.Combine(FullPath, name);
            if (option == CollisionOption.ReplaceExisting && Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }

            return new Folder(path);
        }

        public IFolder GetFolder(string name)
        {
            return new Folder(Path.Combine(FullPath, name));
        }

        public IFile CreateFile(string name, CollisionOption option)
        {
            var file = new LocalFile(Path.Combine(FullPath, name));
            if (option == CollisionOption.ReplaceExisting || !file.FileInfo.Exists)
            {
                file.WriteAllBytes(Array.Empty<byte>());
            }

            return file;
        }

        public IList<IFile> GetFiles(string searchPattern, SearchOption searchOption)
        {
            return Directory.GetFiles(FullPath, searchPattern, searchOption).Select(path => (IFile)new LocalFile(path)).ToList();
        }
    }
}
