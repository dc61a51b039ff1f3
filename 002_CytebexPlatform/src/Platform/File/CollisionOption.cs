namespace Cytebex.Platform.File
{
    /// <summary>
    /// What to do when a folder or file of the same name exists
    /// </summary>
    public enum CollisionOption
    {
        OpenIfExists,
        ReplaceExisting,
        ReplaceCurrent = ReplaceExisting
    }
}
