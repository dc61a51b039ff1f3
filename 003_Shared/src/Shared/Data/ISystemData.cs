namespace Cytebex.Shared.Data
{
    /// <summary>
    /// Phone-system facts the app keeps between runs
    /// </summary>
    public interface ISystemData
    {
    }
}
