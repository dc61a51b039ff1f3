namespace Cytebex.Platform.File
{
    public interface IFile
    {
        string Name { get; }

        string FullPath { get; }

        FileInfo FileInfo { get; }

        void WriteAllBytes(byte[] bytes);
    }
}
