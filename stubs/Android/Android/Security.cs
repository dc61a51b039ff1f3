// Stand-in for Android.Security.Keystore (Android): the parameters the app gives the key store.
using Java.Security;
using Java.Security.Spec;

namespace Android.Security.Keystore
{
    [Flags]
    public enum KeyStorePurpose
    {
        Encrypt = 1,
        Decrypt = 2
    }

    public static class KeyProperties
    {
        public const string BlockModeGcm = "GCM";
        public const string EncryptionPaddingNone = "NoPadding";
    }

    public class KeyGenParameterSpec : IAlgorithmParameterSpec
    {
        public string KeystoreAlias { get; private init; }

        public int KeySize { get; private init; }

        public class Builder
        {
            private readonly string alias;
            private int keySize = 256;

            public Builder(string keystoreAlias, KeyStorePurpose purposes)
            {
                alias = keystoreAlias;
            }

            public Builder SetBlockModes(params string[] blockModes) => this;

            public Builder SetEncryptionPaddings(params string[] paddings) => this;

            public Builder SetKeySize(int keySize)
            {
                this.keySize = keySize;
                return this;
            }

            public Builder SetRandomizedEncryptionRequired(bool required) => this;

            public KeyGenParameterSpec Build() => new() { KeystoreAlias = alias, KeySize = keySize };
        }
    }

    public class KeyProtection : KeyStore.IProtectionParameter
    {
        public class Builder
        {
            public Builder(KeyStorePurpose purposes)
            {
            }

            public Builder SetBlockModes(params string[] blockModes) => this;

            public Builder SetEncryptionPaddings(params string[] paddings) => this;

            public Builder SetRandomizedEncryptionRequired(bool required) => this;

            public KeyProtection Build() => new();
        }
    }
}
