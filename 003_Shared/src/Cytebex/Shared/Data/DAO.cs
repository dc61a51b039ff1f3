/*
 * Provides the base for the persisted data objects. Each subclass names a storage key, and
 * Properties<T> loads the object for that key once, then keeps it cached. On first access, the
 * stored string is Base64-decoded, AES-decrypted under the "AliasAesInternal" alias, UTF-8 decoded
 * and deserialized from JSON. A missing or unreadable entry yields a fresh new T(). Save reverses
 * the chain and writes the result into FileStorage.SharedInstance, then asks that storage to
 * persist. Changes made through the cached object stay in memory until Save is called.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Cytebex.Core.Data;
using Cytebex.Core.Logging;
using Cytebex.Core.Repository;
using Cytebex.Platform.Security;
using Cytebex.Shared.Data.Storage;
using Cytebex.Core.Extensions;
using Newtonsoft.Json;

namespace Cytebex.Shared.Data;

/// <summary>
/// T must have a parameterless constructor, because a new T() is the fallback whenever nothing
/// usable is stored.
/// </summary>
public abstract class Properties<T> : IPersistentDAO where T : class, new()
{
    /// <summary>
    /// Names the entry in the shared file storage. Two subclasses with the same key would overwrite
    /// each other's data.
    /// </summary>
    public abstract string Key { get; }

    /// <summary>
    /// Declared volatile so the unlocked null check in NewObject sees a reference that another
    /// thread has fully published.
    /// </summary>
    private volatile T _object;

    public T NewObject
    {
        get
        {
            // Double-checked locking. The outer check skips the lock once the object is loaded,
            // and the inner check stops two threads that both saw null from loading twice.
            if (_object == null)
            {
                lock (this)
                {
                    if (_object == null)
                    {
                        var s = DateTimeOffset.UtcNow;
                        var value = FileStorage.SharedInstance[Key];
                        // Three cases: with no stored value you get new T(); if the stored value
                        // fails to decode, decrypt or deserialize, DeserializeDecrypt returns null
                        // and you also get new T(); otherwise you get the stored object. In the
                        // failure case, the next successful Save writes these defaults over the
                        // stored entry.
                        _object = value != null ? DeserializeDecrypt(value) ?? new T() : new T();
                        Log.Debug(LogEnum.C0472, nameof(NewObject), GetType().Name, DateTimeOffset.UtcNow.Subtract(s).TotalMilliseconds);
                    }
                }
            }
            return _object;
        }
    }

    /// <summary>
    /// Writes the in-memory object into the storage dictionary, then persists that storage. Elapsed
    /// times for both steps are logged.
    /// </summary>
    public void Save()
    {
        var s = DateTimeOffset.UtcNow;
        // If SerializeEncrypt fails and returns null, the previous stored value is written back,
        // so a failed serialization leaves the old entry in place instead of clearing it.
        lock (this) FileStorage.SharedInstance[Key] = SerializeEncrypt(NewObject) ?? FileStorage.SharedInstance[Key];
        Log.Debug(LogEnum.C0473, nameof(Save), GetType().Name, DateTimeOffset.UtcNow.Subtract(s).TotalMilliseconds);
        
        s = DateTimeOffset.UtcNow;
        // Persists the whole shared storage, not only this key. A false result is only logged at
        // info level, and the caller gets no signal.
        var result = FileStorage.SharedInstance.Save();
        if (!result) Log.Info(LogEnum.C0783, nameof(Save));
        Log.Debug(LogEnum.C0468, nameof(Save), GetType().Name, DateTimeOffset.UtcNow.Subtract(s).TotalMilliseconds);
    }

    /// <summary>
    /// Runs Save synchronously and returns an already completed task, so the caller waits through
    /// the full encryption and write.
    /// </summary>
    public Task SaveAsync()
    {
        Save();
        return Task.CompletedTask;
    }

    public override string ToString()
    {
        // Reading NewObject here can trigger the first load if nothing has been loaded yet.
        lock (this) return NewObject.ToString();
    }

    [SuppressMessage("ReSharper", "InconsistentlySynchronizedField")]
    private T DeserializeDecrypt(object value)
    {
        try
        {
            var bytes = StringExtensions.Base64Decode(value as string);
            var plainBytes = ServiceUtil.Get<ISecurity>().AesDecrypt(KeyStorage.Android, "AliasAesInternal", bytes);
            var clearText = plainBytes?.Utf8Decode();
            // A null decrypt result yields null, which the caller replaces with new T().
            return clearText == null ? null : JsonConvert.DeserializeObject<T>(clearText);
        }
        catch (Exception e)
        {
            Log.Exception("Error Deserializing Data from Application Dictionary", e);
        }
        return null;
    }

    private string SerializeEncrypt(T value)
    {
        try
        {
            var jsonBytes = JsonConvert.SerializeObject(value).Utf8Encode();
            // Mirrors DeserializeDecrypt in reverse (JSON, UTF-8, AES, Base64), so both methods
            // must use the same key storage and alias, or saved data cannot be read back.
            return ServiceUtil.Get<ISecurity>().AesEncrypt(KeyStorage.Android, "AliasAesInternal", jsonBytes).EncryptedBytes.Base64Encode();
        }
        catch (Exception e)
        {
            Log.Exception("Error serializing Data into Application Dictionary", e);
        }
        return null;
    }
}
