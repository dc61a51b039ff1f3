namespace Cytebex.Platform.Security.Data
{
    /// <summary>
    /// Keys and certificates by alias
    /// </summary>
    public interface ISecurityData
    {
        string GetKey(string alias);

        void AddKey(string alias, string key);

        string GetCertificate(string alias);

        void AddCertificate(string alias, string certificate);
    }
}
