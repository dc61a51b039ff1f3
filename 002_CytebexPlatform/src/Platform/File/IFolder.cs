namespace Cytebex.Platform.File
{
    public interface IFolder
    {
        string FullPath { get; }

        IFolder CreateFolder(string name, CollisionOption option);

        /// <summary>
        /// The sub folder of that name, created if missing
        /// </summary>
        IFolder GetFolder(string name);

        IFile CreateFile(string name, CollisionOption option);

        IList<IFile> GetFiles(string searchPattern, SearchOption searchOption);
    }
}
