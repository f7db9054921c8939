/*
 * Derives a key and an initialization vector once from a password and salt with
 * Rfc2898DeriveBytes, then uses them with a symmetric algorithm of type T to encrypt and decrypt
 * byte arrays, strings and streams. The string methods wrap the byte-array methods:
 * Encrypt/Decrypt(string) go through UTF-8 and Base64, and the HexString pair goes through UTF-8
 * and two-digit hex. The stream methods return a CryptoStream that the caller must dispose so the
 * final block is written. Two instances built with the same password, salt and iteration count
 * derive the same key and vector, so each can decrypt the other's output.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.DS
{
  /// <summary>
  /// Fixes T to AesManaged and forwards every argument unchanged.
  /// </summary>
  public class Crypter : Crypter<AesManaged>
  {
    public Crypter(string password, string salt = null, int iterations = -1)
      :base(password, salt, iterations)
    {
    }
  }

  /// <summary>
  /// Encrypt / decrypt values by using a symmetric algorithm.
  /// Control instance should be created with unique password.
  /// </summary>
  public class Crypter<T> where T : SymmetricAlgorithm, new()
  {
    /// <summary>
    /// One algorithm instance that every call on this object shares.
    /// </summary>
    private readonly T _crypto;
    private readonly string _password;
    /// <summary>
    /// The first 16 derived bytes, used as the vector for every operation.
    /// </summary>
    private readonly byte[] _vector;
    /// <summary>
    /// The derived bytes that follow the vector, KeySize / 8 of them.
    /// </summary>
    private readonly byte[] _key;

    /// <summary>
    /// Salt used when the caller passes null.
    /// </summary>
    private static readonly string DEFAULT_SALT = "calculate hardlink checksums";

    /// <summary>
    /// Call the constructor method with a unique secure password.
    /// The same password is needed to decrypt your encrypted values.
    /// </summary>
    public Crypter(string password, string salt = null, int iterations = -1)
    {
      ArgumentChecker.CheckNotNull(password, "password");
      _password = password;
      _crypto = new T();

      byte[] saltBytes = Encoding.UTF8.GetBytes(salt == null ? DEFAULT_SALT : salt);
      // A negative count selects 17 iterations; zero goes straight to Rfc2898DeriveBytes, which
      // rejects counts below one.
      var rijndaelKeyGen = new Rfc2898DeriveBytes(password, saltBytes, iterations < 0 ? 17 : iterations);
      // The order matters because both values come from one derived byte stream. With AesManaged's
      // 256-bit key, bytes 0-15 become the vector and bytes 16-47 the key, and swapping the two
      // calls would make earlier ciphertext unreadable.
      _vector = rijndaelKeyGen.GetBytes(16);
      _key = rijndaelKeyGen.GetBytes(_crypto.KeySize / 8);
    }

    /// <summary>
    /// Gets pass word used to encrypt/decrypt values.
    /// </summary>
    public string Password
    {
      get { return _password; }
    }

    /// <summary>
    /// Encrypt UTF-8 value
    /// </summary>
    public string Encrypt(string value)
    {
      ArgumentChecker.CheckNotNull(value, "value");

      byte[] buffer = Encoding.UTF8.GetBytes(value);
      return Convert.ToBase64String(Encrypt(buffer));
    }

    public string EncryptHexString(string value)
    {
      ArgumentChecker.CheckNotNull(value, "value");

      var buffer = Encrypt(Encoding.UTF8.GetBytes(value));
      // Each byte becomes two uppercase hex digits, so a byte of 10 becomes "0A".
      var sb = new StringBuilder(buffer.Length * 2);
      foreach (byte b in buffer)
        sb.Append(b.ToString("X2"));
      return sb.ToString();
    }

    /// <summary>
    /// Encrypt buffer.
    /// </summary>
    public byte[] Encrypt(byte[] value)
    {
      ArgumentChecker.CheckNotNull(value, "value");

      // The mode is set on the shared algorithm before each byte-array operation.
      _crypto.Mode = CipherMode.CBC;
      byte[] dataToEncrypt;
      using (ICryptoTransform encryptor = _crypto.CreateEncryptor(_key, _vector))
      {
        using (MemoryStream memoryStreamEncrypt = new MemoryStream())
        {
          using (CryptoStream cryptoStreamEncrypt = new CryptoStream(memoryStreamEncrypt, encryptor, CryptoStreamMode.Write))
          {
            cryptoStreamEncrypt.Write(value, 0, value.Length);
            // Writes the padded last block before the memory stream is read; without this call the
            // array would lack it. With PKCS7 padding, 5 input bytes become 16.
            cryptoStreamEncrypt.FlushFinalBlock();
            dataToEncrypt = memoryStreamEncrypt.ToArray();
          }
        }
        _crypto.Clear();
      }
      return dataToEncrypt;
    }

    public CryptoStream Encrypt(Stream toStream)
    {
      // Bytes written to the returned stream are encrypted into toStream, and disposing it flushes
      // the final block.
      var encryptor = _crypto.CreateEncryptor(_key, _vector);
      return new CryptoStream(toStream, encryptor, CryptoStreamMode.Write);
    }

    public CryptoStream Decrypt(Stream fromStream)
    {
      // Reading from the returned stream yields plaintext decrypted from fromStream.
      var decryptor = _crypto.CreateDecryptor(_key, _vector);
      return new CryptoStream(fromStream, decryptor, CryptoStreamMode.Read);
    }

    /// <summary>
    /// Decrypt UTF-8 value.
    /// </summary>
    public string Decrypt(string value)
    {
      ArgumentChecker.CheckNotNull(value, "value");

      // Expects Base64 such as Encrypt(string) produces; other text makes FromBase64String throw
      // FormatException.
      byte[] buffer = Convert.FromBase64String(value);
      byte[] decrypted = Decrypt(buffer);
      return Encoding.UTF8.GetString(decrypted, 0, decrypted.Length);
    }

    public string DecryptHexString(string value)
    {
      ArgumentChecker.CheckNotNull(value, "value");

      // Two hex digits per byte, so "0AFF" becomes {0x0A, 0xFF}; a trailing odd character is
      // ignored.
      var buffer = new byte[value.Length / 2];
      for (int i = 0; i < buffer.Length; i++)
        buffer[i] = byte.Parse(value.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
      var decrypted = Decrypt(buffer);
      return Encoding.UTF8.GetString(decrypted, 0, decrypted.Length);
    }

    /// <summary>
    /// Decrypt buffer.
    /// </summary>
    public byte[] Decrypt(byte[] value)
    {
      ArgumentChecker.CheckNotNull(value, "value");

      // Padding makes ciphertext at least as long as the plaintext, so a buffer of the input's
      // length is enough.
      var decrypted = new byte[value.Length];
      int decryptedByteCount = 0;

      _crypto.Mode = CipherMode.CBC;
      try
      {
        using (ICryptoTransform decryptor = _crypto.CreateDecryptor(_key, _vector))
        {
          using (MemoryStream memoryStreamEncrypt = new MemoryStream(value))
          {
            using (CryptoStream cryptoStreamEncrypt = new CryptoStream(memoryStreamEncrypt, decryptor, CryptoStreamMode.Read))
            {
              int read;
              // Read can return fewer bytes than asked for, so the loop keeps reading until it
              // returns 0.
              do
              {
                read = cryptoStreamEncrypt.Read(decrypted, decryptedByteCount, decrypted.Length - decryptedByteCount);
                decryptedByteCount += read;
              } while (read > 0);
            }
          }
        }
      }
      catch
      {
        throw;
      }
      _crypto.Clear();

      // Keeps only the bytes actually read: 16 bytes of ciphertext holding 5 bytes of text give a
      // 5-byte result.
      var decryptedResult = new byte[decryptedByteCount];
      System.Array.Copy(decrypted, 0, decryptedResult, 0, decryptedByteCount);
      return decryptedResult;
    }
  }
}
