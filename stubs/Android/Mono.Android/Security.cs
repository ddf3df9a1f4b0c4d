// Stand-in for Mono.Android's Java.Security.KeyStore and Javax.Crypto: a key store whose entries are written to the stream given to Store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Javax.Crypto
{
    /// <summary>
    /// Keeps secret-key entries in a dictionary and reads or writes them as tab-separated UTF-8
    /// lines; Load must come before Store and the entry calls.
    /// </summary>
    public interface ISecretKey : Android.Runtime.IJavaObject
    {
        string Algorithm { get; }

        string Format { get; }

        byte[] GetEncoded();
    }
}

namespace Java.Security
{
    using Javax.Crypto;

    public interface IProtectionParameter : Android.Runtime.IJavaObject
    {
    }

    /// <summary>
    /// Entries are kept in memory; Store writes them as text lines (alias, algorithm, format, base64 of the encoded
    /// key) and Load reads them back. The password is not used to encrypt (a plain stand-in).
    /// </summary>
    public class KeyStore : Java.Lang.Object
    {
        private readonly Dictionary<string, IEntry> entries = new Dictionary<string, IEntry>();
        private bool loaded;

        private KeyStore(string type)
        {
            Type = type;
        }

        public static string DefaultType => "BKS";

        public string Type { get; }

        /// <summary>
        /// Any type string is accepted; Android throws KeyStoreException for an unknown type.
        /// </summary>
        public static KeyStore GetInstance(string type) => new KeyStore(type);

        public void Load(Stream stream, char[] password)
        {
            entries.Clear();
            loaded = true;
            if (stream == null)
            {
                return;
            }

            using var reader = new StreamReader(stream, Encoding.UTF8, false, 1024, true);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                var parts = line.Split('\t');
                if (parts.Length == 4)
                {
                    entries[parts[0]] = new SecretKeyEntry(new StoredKey(parts[1], parts[2], Convert.FromBase64String(parts[3])));
                }
            }
        }

        public void Store(Stream stream, char[] password)
        {
            EnsureLoaded();
            using var writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true);
            foreach (var pair in entries)
            {
                // Entries that are not SecretKeyEntry are skipped, so they are lost after a Store
                // and Load round trip.
                if (pair.Value is SecretKeyEntry secret)
                {
                    var key = secret.SecretKey;
                    writer.WriteLine(string.Join("\t", pair.Key, key.Algorithm, key.Format, Convert.ToBase64String(key.GetEncoded())));
                }
            }
        }

        public IEntry GetEntry(string alias, IProtectionParameter protection)
        {
            EnsureLoaded();
            return entries.TryGetValue(alias, out var entry) ? entry : null;
        }

        public void SetEntry(string alias, IEntry entry, IProtectionParameter protection)
        {
            EnsureLoaded();
            entries[alias] = entry;
        }

        public void DeleteEntry(string alias)
        {
            EnsureLoaded();
            entries.Remove(alias);
        }

        private void EnsureLoaded()
        {
            if (!loaded)
            {
                throw new KeyStoreException("Uninitialized keystore");
            }
        }

        public interface IEntry : Android.Runtime.IJavaObject
        {
        }

        public class PasswordProtection : Java.Lang.Object, IProtectionParameter
        {
            public PasswordProtection(char[] password)
            {
                Password = password;
            }

            public char[] Password { get; }
        }

        public class SecretKeyEntry : Java.Lang.Object, IEntry
        {
            public SecretKeyEntry(ISecretKey secretKey)
            {
                SecretKey = secretKey;
            }

            public ISecretKey SecretKey { get; }
        }

        private class StoredKey : Java.Lang.Object, ISecretKey
        {
            private readonly byte[] encoded;

            public StoredKey(string algorithm, string format, byte[] encoded)
            {
                Algorithm = algorithm;
                Format = format;
                this.encoded = encoded;
            }

            public string Algorithm { get; }

            public string Format { get; }

            public byte[] GetEncoded() => encoded;
        }
    }

    public class KeyStoreException : Java.Lang.Exception
    {
        public KeyStoreException(string message) : base(message)
        {
        }
    }
}

namespace Java.Security.Cert
{
    public class CertificateException : Java.Lang.Exception
    {
    }
}
