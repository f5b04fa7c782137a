using System;
using System.Linq;
using System.Security.Cryptography;

namespace MivoRia.Common.Shared.Core.Utility {
    /// <summary>
    /// Tokens are base64 of salt (16 bytes), IV and ciphertext; the key is derived from the
    /// shared secret and the salt, and the plaintext is the data's byte array.
    /// </summary>
    public static class TokenUtility<TData, TAlgorithm>
        where TData : class, ICanConvToFromByteArray, new()
        where TAlgorithm : SymmetricAlgorithm, new() {
        private const int SaltLength = 16;

        public const string DefaultSharedSecret = "MivoRia-Hawk-Synthetic-Node-Agent-Api";

        /// <summary>
        /// Decodes a token and checks that the data carries the token's salt: (true, null, data),
        /// or (false, why, null) for anything that does not decode.
        /// </summary>
        public static Tuple<bool, string, TData> DecodeAndVerify(string token, string sharedSecret, int keySize) {
            try {
                byte[] bytes = Convert.FromBase64String(token);
                byte[] salt = bytes.Take(SaltLength).ToArray();
                using (var algorithm = new TAlgorithm())
                using (var derive = new Rfc2898DeriveBytes(sharedSecret, salt)) {
                    int ivLength = algorithm.BlockSize / 8;
                    if (bytes.Length <= SaltLength + ivLength) {
                        return Tuple.Create(false, "error: the token is too short.", (TData)null);
                    }
                    algorithm.KeySize = keySize;
                    algorithm.Key = derive.GetBytes(keySize / 8);
                    algorithm.IV = bytes.Skip(SaltLength).Take(ivLength).ToArray();
                    byte[] cipher = bytes.Skip(SaltLength + ivLength).ToArray();
                    byte[] plain;
                    using (var decryptor = algorithm.CreateDecryptor()) {
                        plain = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
                    }
                    var data = new TData();
                    data.FromByteArray(plain);
                    if (data.Salt == null || !data.Salt.SequenceEqual(salt)) {
                        return Tuple.Create(false, "error: the token's salt does not match its data.", (TData)null);
                    }
                    return Tuple.Create(true, (string)null, data);
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is ArgumentException || ex is System.IO.IOException) {
                return Tuple.Create(false, "error: the client id is not a valid token.", (TData)null);
            }
        }
    }
}
