/*
 * Stores keys and certificates as two string dictionaries keyed by alias, serialized as "keys" and
 * "certificates". Each dictionary has its own lock, so key and certificate operations do not block
 * each other. A lookup on a missing alias returns null, and adding an existing alias replaces its
 * value.
 */
using System.Collections.Generic;
using Cytebex.Core.Extensions;
using Cytebex.Core.Logging;
using Cytebex.Platform.Security.Data;
using static Cytebex.Core.Logging.LogEnum;
using Newtonsoft.Json;

namespace Cytebex.Shared.Data;

public class SecurityData : ISecurityData
{
    [JsonProperty(PropertyName = "keys")]
    public Dictionary<string, string> Keys { get; set; } = new();

    [JsonProperty(PropertyName = "certificates")]
    public Dictionary<string, string> Certificates { get; set; } = new();

    /// <summary>
    /// These locks guard only the methods below. Direct use of the public Keys and Certificates
    /// properties bypasses them.
    /// </summary>
    private readonly object keyLock = new();
    private readonly object certificateLock = new();

    #region ISecurityData
    public string GetKey(string alias)
    {
        lock(keyLock)
        {
            // Dictionary.TryGetValue throws on a null alias. A missing alias leaves foundValue
            // null.
            Keys.TryGetValue(alias, out var foundValue);
            return foundValue;
        }
    }

    public void AddKey(string alias, string key)
    {
        lock(keyLock)
        {
            // The indexer adds a new alias or overwrites an existing one, so adding the same alias
            // twice never throws.
            Keys[alias] = key;
        }
    }

    public void ClearKeys()
    {
        lock(keyLock)
        {
            Keys.Clear();
        }
    }

    public string GetCertificate(string alias)
    {
        lock(certificateLock)
        {
            Certificates.TryGetValue(alias, out var foundValue);
            return foundValue;
        }
    }

    public void AddCertificate(string alias, string certificate)
    {
        lock(certificateLock)
        {
            Certificates[alias] = certificate;
        }
    }

    public void ClearCertificates()
    {
        lock(certificateLock)
        {
            Certificates.Clear();
            // The log call runs while the certificate lock is still held.
            Log.Verify(C0944,nameof(ClearCertificates));
        }
    }
    #endregion ISecurityData

    public override string ToString() => $"{GetType()}={this.PropertyList()}";
}
