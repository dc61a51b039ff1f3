// Stand-in for Java.Security (Android): the "AndroidKeyStore" keeps its secret keys in a file of the
// app's data folder (on a phone they never leave the secure hardware); SecureRandom is the system's.
using System.Text.Json;
using Java.Security.Spec;
using Javax.Crypto;
using Javax.Crypto.Spec;

namespace Java.Security
{
    public interface IKey
    {
    }

    public class KeyStore
    {
        private static readonly object Lock = new();

        public interface IEntry
        {
        }

        public interface IProtectionParameter
        {
        }

        public interface ILoadStoreParameter
        {
        }

        public class SecretKeyEntry : IEntry
        {
            public SecretKeyEntry(ISecretKey secretKey)
            {
                SecretKey = secretKey;
            }

            public ISecretKey SecretKey { get; }
        }

        private static string StorePath => Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "androidkeystore.json");

        public static KeyStore GetInstance(string type) => new();

        public void Load(ILoadStoreParameter param)
        {
        }

        public IEntry GetEntry(string alias, IProtectionParameter protParam)
        {
            lock (Lock)
            {
                return Read().TryGetValue(alias, out var key)
                    ? new SecretKeyEntry(new SecretKeySpec(Convert.FromBase64String(key), "AES"))
                    : null;
            }
        }

        public void SetEntry(string alias, IEntry entry, IProtectionParameter protParam) =>
            Store(alias, ((SecretKeyEntry)entry).SecretKey.GetEncoded());

        internal static void Store(string alias, byte[] key)
        {
            lock (Lock)
            {
                var keys = Read();
                keys[alias] = Convert.ToBase64String(key);
                File.WriteAllText(StorePath, JsonSerializer.Serialize(keys));
            }
        }

        private static Dictionary<string, string> Read() => File.Exists(StorePath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(StorePath))
            : new Dictionary<string, string>();
    }

    public class SecureRandom
    {
        public void NextBytes(byte[] bytes) => System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
    }
}

namespace Java.Security.Spec
{
    public interface IAlgorithmParameterSpec
    {
    }
}
