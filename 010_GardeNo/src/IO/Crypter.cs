/*
 * Encrypts and decrypts strings, byte arrays and streams with a symmetric algorithm whose key and
 * IV are both derived from a password with Rfc2898DeriveBytes. Key and IV are fixed in the
 * constructor and reused by every call. As a result, the same password, salt and iteration count
 * always give the same ciphertext for the same input, and any instance built with those values can
 * decrypt it. String forms are UTF-8 text carried as Base64 or lower-case hex.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using GardeNo.Utilities;

namespace GardeNo.IO {
    /// <summary>
    /// Fixes the algorithm to AesManaged, whose default 256-bit key size makes the derivation yield
    /// a 32-byte key.
    /// </summary>
    public class Crypter : Crypter<AesManaged> {
        public Crypter(string password, string salt = null, int iterations = -1) : base(password, salt, iterations) { }
    }

    public class Crypter<T> where T : SymmetricAlgorithm, new() {
        private static readonly string SALT = "!7.17i8Y%wa8*, a8$";

        private readonly T      SYMMETRIC_ALGORITHM;
        private readonly string PASSWORD;
        private readonly byte[] IV;
        private readonly byte[] KEY;

        /// <summary>
        /// A negative iteration count becomes 17 and a null salt becomes the class constant. The IV
        /// is taken before the key from the same derivation stream; swapping the two GetBytes calls
        /// would change both values and leave earlier ciphertext undecryptable.
        /// </summary>
        public Crypter(string password, string salt = null, int iterations = -1) {
            ArgumentChecker.CheckNotNull(password, "password");

            this.PASSWORD                        = password;
            this.SYMMETRIC_ALGORITHM   = new T();
            byte[]               saltByteArr               = Encoding.UTF8.GetBytes(salt == null ? SALT : salt);
            Rfc2898DeriveBytes   rfc2898DeriveBytes        = new Rfc2898DeriveBytes(password, saltByteArr, iterations < 0 ? 17 : iterations);
            // 16 bytes matches AES's 128-bit block size.
            this.IV                      = rfc2898DeriveBytes.GetBytes(16); // BLOCK SIZE
            this.KEY                     = rfc2898DeriveBytes.GetBytes(this.SYMMETRIC_ALGORITHM.KeySize / 8); // KEY;
        }

        public string Password { get { return PASSWORD; } }

        public string Encrypt(string value) {
            ArgumentChecker.CheckNotNull(value, "value");

            byte[] valueByteArr = Encoding.UTF8.GetBytes(value);
            return Convert.ToBase64String(Encrypt(valueByteArr));
        }

        public string EncryptHexString(string value) {
            ArgumentChecker.CheckNotNull(value, "value");

            byte[] valueByteArr = this.Encrypt(Encoding.UTF8.GetBytes(value));
            StringBuilder stringBuilder = new StringBuilder(valueByteArr.Length * 2);
            foreach (byte b in valueByteArr) {
                // "x2" gives two lower-case digits per byte, e.g. 10 becomes "0a", which
                // DecryptHexString parses back in pairs.
                stringBuilder.Append(b.ToString("x2"));
            }
            return stringBuilder.ToString();
        }

        public byte[] Encrypt(byte[] value) {
            ArgumentChecker.CheckNotNull(value, "value");

            this.SYMMETRIC_ALGORITHM.Mode = System.Security.Cryptography.CipherMode.CBC;
            byte[] bytesEncrypted;
            using (ICryptoTransform encryptor = SYMMETRIC_ALGORITHM.CreateEncryptor(KEY, IV)) {
                using (MemoryStream memoryStream = new MemoryStream()) {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write)) {
                        cryptoStream.Write(value, 0, value.Length);
                        // FlushFinalBlock writes the last padded block; without it the output
                        // would lack its final block.
                        cryptoStream.FlushFinalBlock();
                        bytesEncrypted = memoryStream.ToArray();
                    }
                }
                SYMMETRIC_ALGORITHM.Clear();
            }
            return bytesEncrypted;
        }

        /// <summary>
        /// The returned stream belongs to the caller, who must dispose it or call FlushFinalBlock
        /// so the final block reaches toStream.
        /// </summary>
        public CryptoStream Encrypt(Stream toStream) {
            ICryptoTransform encryptor      = SYMMETRIC_ALGORITHM.CreateEncryptor(KEY, IV);
            CryptoStream     cryptoStream   = new CryptoStream(toStream, encryptor, CryptoStreamMode.Write);
            return cryptoStream;
        }

        public CryptoStream Decrypt(Stream fromStream) {
            ICryptoTransform encryptor      = SYMMETRIC_ALGORITHM.CreateDecryptor(KEY, IV);
            CryptoStream     cryptoStream   = new CryptoStream(fromStream, encryptor, CryptoStreamMode.Read);
            return cryptoStream;
        }

        public string Decrypt(string value) {
            ArgumentChecker.CheckNotNull(value, "value");

            // Invalid Base64 throws here, outside the catch in Decrypt(byte[]), whereas a wrong
            // key or damaged ciphertext yields an empty string.
            byte[]  valueArray            = Convert.FromBase64String(value);
            byte[]  decryptedValue        = this.Decrypt(valueArray);
            return Encoding.UTF8.GetString(decryptedValue, 0, decryptedValue.Length);
        }

        public string DecryptHexString(string value) {
            ArgumentChecker.CheckNotNull(value, "value");

            // Halving truncates, so an odd trailing character is ignored; a non-hex pair throws
            // FormatException.
            byte[] valueBuffer = new byte[value.Length / 2];
            for (int i = 0; i < valueBuffer.Length; i++) {
                byte b = byte.Parse(value.Substring(i * 2, 2), NumberStyles.HexNumber);
                valueBuffer[i] = b;
            }
            byte[] decryptedValue = this.Decrypt(valueBuffer);
            return Encoding.UTF8.GetString(decryptedValue, 0, decryptedValue.Length);
        }

        public byte[] Decrypt(byte[] value) {
            ArgumentChecker.CheckNotNull(value, "value");
            int decryptedByteCount = 0;
            // CBC with padding never yields plaintext longer than its ciphertext, so value.Length
            // bytes suffice; the result is trimmed to the count read.
            byte[] decryptedBytes  = new byte[value.Length];
            SYMMETRIC_ALGORITHM.Mode = CipherMode.CBC;
            try {
                using (ICryptoTransform decryptor = SYMMETRIC_ALGORITHM.CreateDecryptor(KEY, IV)) {
                    using (MemoryStream memoryStream = new MemoryStream(value)) {
                        using(CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read)) {
                            int read;
                            do {
                                read = cryptoStream.Read(decryptedBytes, decryptedByteCount, decryptedBytes.Length - decryptedByteCount);
                                decryptedByteCount += read;
                            } while (read > 0);
                        }
                    }
                }
            } catch {
                return new byte[0];
            }
            SYMMETRIC_ALGORITHM.Clear();

            byte[] result = new byte[decryptedByteCount];
            Array.Copy(decryptedBytes, 0, result, 0, decryptedByteCount);
            return result;
        }
    }
}
