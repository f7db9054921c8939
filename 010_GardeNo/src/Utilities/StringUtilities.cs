/*
 * Collects static string helpers and the StringVariable holder. Most helpers stand alone: assembly
 * banner text, time-span formatting, obsolete forwards to extension methods, array joining and
 * UTF-16 Base64. The encryption methods share state. KEY() lazily derives a 32-byte key from the
 * machine name and _key and caches it in _cachedHashKey. The default overloads of EncryptString
 * and DecryptString both use that key with the fixed _IV, so their output decrypts only where the
 * machine name yields the same key. Hashing, ToBase36String and FromBase36String all route bytes
 * through hex digits and ConvertBase.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using GardeNo.Utilities.Extensions;

namespace GardeNo.Utilities
{
    /// <summary>
    /// Various tools for dealing with strings
    /// </summary>
    public static class StringUtilities
    {
        /// <summary>
        /// Base key bytes, 32 of them, which gives a 256-bit Rijndael key. KEY() overlays the
        /// machine name on the front and keeps the tail of this array for the remaining positions.
        /// </summary>
        private static byte[] _key = new byte[] {
           0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
           0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
           0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
           0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};

        /// <summary>
        /// Null until the first KEY() call; after that it is reused for the life of the process.
        /// Two threads that build it at the same moment compute identical arrays from the same
        /// inputs.
        /// </summary>
        private static byte[] _cachedHashKey = null;

        /// <summary>
        /// 16-byte IV shared by encryption and decryption. Both sides must use the same value, so
        /// with the same key and input the ciphertext is always the same.
        /// </summary>
        private static readonly byte[] _IV = new byte[] {
           0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
           0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};

        /// <summary>
        /// Uses the calling assembly, so the name and version belong to whoever calls this method.
        /// The version shows Major.Minor, plus Revision (not Build) when includeRevision is set.
        /// </summary>
        public static string GetApplicationInfoString(bool includeRevision, string filler)
        {
            StringBuilder sbb = new StringBuilder();
            Assembly myAssembly = Assembly.GetCallingAssembly();

            if (includeRevision)
            {
                sbb.Append(String.Format("{0} V{1}.{2}.{3}",
                    myAssembly.GetName().Name,
                    myAssembly.GetName().Version.Major,
                    myAssembly.GetName().Version.Minor,
                    myAssembly.GetName().Version.Revision));
            }
            else
            {
                sbb.Append(String.Format("{0} V{1}.{2}",
                   myAssembly.GetName().Name,
                   myAssembly.GetName().Version.Major,
                    myAssembly.GetName().Version.Minor));
            }
            // Adds a line break and repeats filler until its total length reaches the first line's
            // length, possibly overshooting. For "App V1.2" (8 chars), "-=" is appended 4 times,
            // while "abc" is appended 3 times, giving 9 chars.
            if (filler != null && filler.Length > 0)
            {
                int len = sbb.Length;
                sbb.AppendLine();
                for (int c = 0; c < len; c += filler.Length)
                {
                    sbb.Append(filler);
                }
            }
            return sbb.ToString();
        }

        /// <summary>
        /// Format span to readable string where seconds and milliseconds are included 
        /// </summary>
        /// <param name="span"></param>
        /// <param name="includeUnit"></param>
        /// <returns></returns>
        public static string FormatTimeSpan(TimeSpan span, bool includeUnit = false)
        {
            // TimeSpan.MaxValue is treated as "no value" and gives an empty string.
            if (span.Equals(TimeSpan.MaxValue))
            {
                return String.Empty;
            }

            // One hour or more gives hours and minutes, for example 2h05m gives "2:05 hour(s)".
            // Without a unit a trailing space remains.
            if ((int)span.TotalHours > 0)
            {
                return String.Format("{0}:{1,2:00} {2}", (int)span.TotalHours, span.Minutes, includeUnit ? "hour(s)" : String.Empty);
            }
            else if (span.Minutes > 10)
            {
                // Only reached with 11 to 59 minutes, where TotalHours is 0, so the result reads
                // like "0:15:30 hour(s)".
                return String.Format("{0}:{1,2:00}:{2,2:00} {3}", (int)span.TotalHours, span.Minutes, span.Seconds, includeUnit ? "hour(s)" : String.Empty);
            }
            else if (span.Minutes > 0)
            {
                // 1 to 10 minutes give minutes and seconds, for example "3:07 minute(s)".
                return String.Format("{0}:{1,2:00} {2}",
                 span.Minutes, span.Seconds, (includeUnit ? "minute(s)" : String.Empty));
            }
            // Under a minute, and for negative spans, whose Minutes is not positive, the result
            // lists seconds and milliseconds.
            return String.Format("{0} s {1} ms {2}",
                span.Seconds, span.Milliseconds, (includeUnit ? "second(s)" : String.Empty));
        }

        /// <summary>
        /// Each Obsolete member here passes its arguments unchanged to the extension method of the
        /// same name.
        /// </summary>
        [Obsolete("Use Extension method with same name.")]
        public static string FormatPattern(string pattern, string text)
        {
            return text.FormatPattern(pattern);
        }

        [Obsolete("Use Extension method with same name.")]
        public static string FilterOut(string str, string invalidChars)
        {
            return str.FilterOut(invalidChars);
        }

        [Obsolete("Use Extension method with same name.")]
        public static string Filter(string str, string validChars)
        {
            return str.Filter(validChars);
        }


        /// <summary>
        /// Replace the delegate with new Method
        /// </summary>
        /// <param name="text"></param>
        /// <param name="varStart"></param>
        /// <param name="varEnd"></param>
        /// <param name="replaceStringDelegateOld"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        [Obsolete("Use extension method with same name and convert the delegate method to the nex delegate")]
        public static string ReplaceVariables(string text, string varStart, string varEnd,
            ReplaceStringVariableDelegateOld replaceStringDelegateOld, object context = null)
        {
            // clumsy but only way to move delegates
            return text.ReplaceVariables(varStart, varEnd, "=", ",", new ReplaceStringVariableDelegate(
                new Proxy(replaceStringDelegateOld).ReplaceStringVariableOldProxy), context);
        }

        /// <summary>
        /// Replace the delegate with new Method
        /// </summary>
        /// <param name="text"></param>
        /// <param name="varStart"></param>
        /// <param name="varEnd"></param>
        /// <param name="argsStart"></param>
        /// <param name="argSeparator"></param>
        /// <param name="replaceStringDelegateOld"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        [Obsolete("Use extension method with same name and convert the delegate method to the nex delegate")]
        public static string ReplaceVariables(string text, string varStart, string varEnd, 
            string argsStart, string argSeparator, 
            ReplaceStringVariableDelegateOld replaceStringDelegateOld, object context = null)
        {
            // The old-style delegate is wrapped in a Proxy, and its ReplaceStringVariableOldProxy
            // method is passed as the new delegate type. The first overload is the same call with
            // argsStart "=" and argSeparator ",".
            return text.ReplaceVariables(varStart, varEnd, argsStart, argSeparator, 
                new ReplaceStringVariableDelegate(
                    new Proxy(replaceStringDelegateOld).ReplaceStringVariableOldProxy), context);
        }

        /// <summary>
        /// Its defaults are ":" and ".", unlike the "=" and "," used by the first ReplaceVariables
        /// overload.
        /// </summary>
        [Obsolete("Use extension method with same name")]
        public static StringVariable FindNextVariable(string text, int index, string varStart, string varEnd, 
            string argsStart = ":", string argSeparator = ".")
        {
            return text.FindNextVariable(index, varStart, varEnd, argsStart, argSeparator);
        }

        [Obsolete("Use extension method with same name")]
        public static string Indent(string source, string indent, bool indent_first)
        {
            return source.Indent(indent, indent_first);
        }

        [Obsolete("Use extension method with same name")]
        public static string WrapString(string input_string, int max_char_count, bool wrapStyleWord, bool keepOriginalLineWraps)
        {
            return input_string.WrapString(max_char_count, wrapStyleWord, keepOriginalLineWraps);
        }

        [Obsolete("Use extension method with same name")]
        public static string[] SplitWords(string str)
        {
            return str.SplitWords();
        }


        [Obsolete("Use extension method with same name")]
        public static int FindOutsideBraces(string text, int index, string searchString, string[] bracesIn = null, string[] bracesOut = null, string quoteIn = null, string quoteOut = null, string esc = null)
        {
            return text.FindOutsideBraces(index, searchString, bracesIn, bracesOut, quoteIn, quoteOut, esc);
        }


        [Obsolete("Use extension method with same name")]
        public static string[] SplitSegmentsOutsideBraces(string text, string separatorString, string[] bracesIn = null, string[] bracesOut = null, string quoteIn = null, string quoteOut = null, string esc = null)
        {
            return text.SplitSegmentsOutsideBraces(separatorString, bracesIn, bracesOut, quoteIn, quoteOut, esc);
        }

        /// <summary>
        /// A null or empty array gives "". The separator goes only between elements, so {1,2,3}
        /// with "," gives "1,2,3". Null elements add nothing.
        /// </summary>
        public static string ArrayToString(object[] array, string separator)
        {
            if (array == null || array.Length < 1)
            {
                return String.Empty;
            }
            StringBuilder sbb = new StringBuilder();

            for (int i = 0; i < array.Length; i++)
            {
                sbb.Append(array[i]);
                if (i < array.Length - 1)
                {
                    if (!String.IsNullOrEmpty(separator))
                    {
                        sbb.Append(separator);
                    }
                }
            }
            return sbb.ToString();
        }


        /// <summary>
        /// A null separator is treated as empty. A separator is added after every item and the last
        /// one is removed, so {"a","b"} with ", " builds "a, b, " and returns "a, b". The sequence
        /// is enumerated only once.
        /// </summary>
        public static string ArrayToString(IEnumerable<object> array, string separator)
        {
            if (separator == null)
            {
                separator = string.Empty;
            }
            if (array == null)
            {
                return String.Empty;
            }

            StringBuilder sb = new StringBuilder();

            int counter = 0;
            foreach (var a in array)
            {
                sb.Append(a);
                sb.Append(separator);
                counter++;
            }
            if (counter > 0)
            {
                if (!String.IsNullOrEmpty(separator))
                {
                    sb.Remove(sb.Length - separator.Length, separator.Length);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Bytes are written as decimal numbers, so {10,255} with "-" gives "10-255".
        /// </summary>
        public static string ArrayToString(byte[] array, string separator)
        {
            if (array == null || array.Length < 1)
            {
                return String.Empty;
            }
            StringBuilder sbb = new StringBuilder();

            for (int i = 0; i < array.Length; i++)
            {
                sbb.Append(array[i]);
                if (i < array.Length - 1)
                {
                    if (!String.IsNullOrEmpty(separator))
                    {
                        sbb.Append(separator);
                    }
                }
            }
            return sbb.ToString();
        }



        /// <summary>
        /// Example: a 10-byte UTF-8 machine name fills key bytes 0 to 9, and _key supplies bytes 10
        /// to 31. A name of 32 bytes or more is cut to the first 32.
        /// </summary>
        private static byte[] KEY()
        {
            if (_cachedHashKey == null)
            {
                // generate on demande and combine with machine name
                var computerNameInBytes = new UTF8Encoding().GetBytes(Environment.MachineName);
                byte[] final = new byte[_key.Length]; ;
                if (computerNameInBytes.Length < final.Length)
                {
                    // copy name bytes to key first, then copy rest of key at the end (after machine name)
                    Array.ConstrainedCopy(computerNameInBytes, 0, final, 0, computerNameInBytes.Length);
                    Array.ConstrainedCopy(_key, computerNameInBytes.Length, final, computerNameInBytes.Length, final.Length - computerNameInBytes.Length);
                }
                else
                {
                    Array.ConstrainedCopy(computerNameInBytes, 0, final, 0, final.Length);
                }
                _cachedHashKey = final;
            }
            return _cachedHashKey;
        }

        /// <summary>
        /// Encodes any string into base64 string
        /// <seealso cref="DecodeBase64String"/>
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string EncodeBase64String(string text)
        {
            // Uses UTF-16 little-endian, two bytes per char: "AB" becomes 4 bytes and 8 Base64
            // chars. DecodeBase64String must read it back the same way.
            ArgumentChecker.CheckNotNull(text, "text");
            return Convert.ToBase64String(new UnicodeEncoding().GetBytes(text));
        }

        /// <summary>
        /// Decodes base64 into string
        /// <seealso cref="EncodeBase64String"/>
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string DecodeBase64String(string text)
        {
            ArgumentChecker.CheckNotNull(text, "text");
            var bytes = Convert.FromBase64String(text);
            return new UnicodeEncoding().GetString(bytes);
        }

        /// <summary>
        /// Encrypts with the machine-derived key; only DecryptString on a machine with the same
        /// derived key can read the result.
        /// </summary>
        public static string EncryptString(string message, bool compress = false)
        {
            return EncryptString(message, KEY(), compress);
        }

        /// <summary>
        /// A null message gives null. The key length must be one Rijndael accepts (16, 24 or 32
        /// bytes), or setting Key throws.
        /// </summary>
        public static string EncryptString(string message, byte[] key, bool compress = false)
        {
            ArgumentChecker.CheckNotNull(key,"key");
            if (message == null)
            {
                return null;
            }

            //Turn the message into an array of bytes.
            byte[] data = new UnicodeEncoding().GetBytes(message);

            //Encrypt here

            SymmetricAlgorithm crypt = Rijndael.Create();
            crypt.Key = key;
            crypt.IV = _IV;

            //Set up the encryption objects
            using (var msEncrypt = new MemoryStream())
            {
                using (var csEncrypt = new CryptoStream(msEncrypt, crypt.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    // When compress is set, the data is gzipped before encryption. Disposing
                    // csSource flushes gzip and closes the CryptoStream beneath it, which writes
                    // the final padded block. This must happen before the bytes are read, and
                    // ToArray still works after the MemoryStream is closed.
                    using (Stream csSource = compress ? (Stream)new GZipStream(csEncrypt, CompressionMode.Compress) : csEncrypt)
                    {
                        csSource.Write(data, 0, data.Length);
                    }

                    // important close stream!
                    msEncrypt.Close();

                    //Take the message and fetch it from memory.            
                    byte[] result = msEncrypt.ToArray();

                    // Base 64 Encoding (Text encodinng provides Secure Stream Transmision in any media)
                    return Convert.ToBase64String(result);
                }
            }
        }

        /// <summary>
        /// Counterpart of the one-argument EncryptString, so it needs the same machine-derived key.
        /// </summary>
        public static string DecryptString(string encryptedMessage, bool compressed = false)
        {
            return DecryptString(encryptedMessage, KEY(), compressed);
        }

        public static string DecryptString(string encryptedMessage, byte[] key, bool compressed = false)
        {
            ArgumentChecker.CheckNotNull(key, "key");
            // Null or empty input gives null, as any failure below does.
            if (String.IsNullOrEmpty(encryptedMessage)) return null;
            string readable;
            try
            {
                // Base 64 Decoding
                byte[] encrypted = Convert.FromBase64String(encryptedMessage);

                //Set up
                SymmetricAlgorithm crypt = Rijndael.Create();
                crypt.Key = key;
                crypt.IV = _IV;

                //Set up the decryption objects.
                using (MemoryStream msDecrypt = new MemoryStream())
                {
                    // The read chain is Base64 bytes, then the decrypting CryptoStream, then an
                    // optional GZip decompressor. The compressed flag must match the one used to
                    // encrypt, or decompression fails.
                    using (var msEncrypt = new MemoryStream(encrypted))
                    {
                        using (var csEncrypt = new CryptoStream(msEncrypt, crypt.CreateDecryptor(), CryptoStreamMode.Read))
                        {
                            using (Stream csDecrypt = compressed ? 
                                (Stream)new GZipStream(csEncrypt, CompressionMode.Decompress) : 
                                csEncrypt)
                            {
                                //Dechiffrement
                                byte[] buffer = new byte[4076];
                                int read;
                                do
                                {
                                    // Reads until Read returns 0. Writing the final zero-length
                                    // chunk changes nothing.
                                    read = csDecrypt.Read(buffer, 0, buffer.Length);
                                    msDecrypt.Write(buffer, 0, read);
                                } while (read > 0);
                                // The decoded text is read straight from GetBuffer, bounded by
                                // Length, because the buffer can be larger than the data written.
                                msDecrypt.Flush();
                            }
                        }
                    }
                    //Closing

                    //Get the result here.
                    readable = new UnicodeEncoding().GetString(msDecrypt.GetBuffer(), 0, (int)msDecrypt.Length);
                }
            }
            catch
            {
                // Every failure here gives null, whether it is bad Base64, a wrong key (a padding
                // error) or corrupt gzip data. Callers cannot tell it apart from null input.
                readable = null;
            }

            return readable;
        }


        /// <summary>
        /// Hashes the UTF-16 bytes with SHA-1 and writes the 20-byte digest in base 36. Leading
        /// zero digits are dropped, so the length varies. A null message makes GetBytes throw.
        /// </summary>
        public static string GetHashValue(string message)
        {
            SHA1CryptoServiceProvider hasher = new SHA1CryptoServiceProvider();
            var messageBytes = new UnicodeEncoding().GetBytes(message);
            return ToBase36String(hasher.ComputeHash(messageBytes));
        }

        public static byte[] FromBase36String(string inputString)
        {
            ArgumentChecker.CheckNotNull(inputString, "inputString");

            // change to byte string base 36 to 16
            inputString = ConvertBase(36, 16, inputString);
            // The hex string is padded to an even length so it splits into byte pairs. Leading
            // zero bytes are not restored: {0x00,0x0F} goes to "F" in base 36 and comes back as
            // {0x0F}.
            if (inputString.Length % 2 != 0)
            {
                inputString = "0" + inputString;
            }
            byte[] result = new byte[inputString.Length / 2];
            for (int c = 0; c < inputString.Length; c = c + 2)
            {
                result[c / 2] = byte.Parse(inputString.Substring(c, 2), System.Globalization.NumberStyles.HexNumber);
            }
            return result;
        }

        public static string ToBase36String(byte[] data)
        {
            ArgumentChecker.CheckNotNull(data, "data");
            StringBuilder sbb = new StringBuilder();

            for (int c = 0; c < data.Length; c++)
            {
                // x2 leadings zeors values!
                sbb.Append(data[c].ToString("x2"));
            }
            return ConvertBase(16, 36, sbb.ToString());
        }

        /// <summary>
        /// Change numeric base of string
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string ConvertBase(int from, int to, string s)
        {
            // Empty or null input gives "". Input is upper-cased, so letter digits are
            // case-insensitive.
            if (String.IsNullOrEmpty(s))
            {
                return "";
            }
            s = s.ToUpper();
            if (from < 2 || from > 36 || to < 2 || to > 36)
            {
                throw new ArgumentOutOfRangeException("from", "Numeric Base Error Only between 2 an 36 possibel");
            }

            int[] n;
            int i;
            int[] m;
            int t;
            int x;
            int y;
            string z;
            int tt;
            int o;
            int p;
            int q;
            int[] ss;
            int c;
            int d;
            int e;
            int f;
            int length = s.Length;
            ss = new int[length];
            // convert string char to integers
            c = 0;
            // Digit values are stored reversed, so ss[0] is the least significant digit. Anything
            // outside 0-9 and A-Z throws.
            for (i = s.Length - 1; i >= 0; i--)
            {
                if ((s[i] >= '0') && (s[i] <= '9'))
                {
                    ss[c++] = s[i] - '0';
                }
                else if ((s[i] >= 'A') && (s[i] <= 'Z'))
                {
                    ss[c++] = 10 + (s[i] - 'A');
                }
                else
                {
                    throw new ArgumentException("illegal symbol(s) in calling string", "s");
                }
            }
            // Rejects digits that are not valid in the source base, for example 'Z' (35) with from
            // = 16.
            foreach (int v in ss)
            {
                if (v >= from)
                {
                    throw new ArgumentException("from-base is too small", "s");
                }
            }
            // Output capacity in target digits. Since from < to*(from/to+1), from^L < to^y, so y
            // digits always suffice. The arrays get 10 extra slots to hold the carries.
            y = length * (from / to + 1);

            m = new int[y + 10];
            n = new int[y + 10];
            // m holds the current power of `from`, kept as base-`to` digits and starting at 1. n
            // collects the result.
            m[0] = 1;
            for (c = 0; c < length; c++)
            {
                for (t = 0; t < y; t++)
                {
                    // Adds digit times power into n and pushes the carries up. Example: 16 to 10
                    // on "FF" first gives n = [5,1]. The power then becomes 16 = [6,1], and adding
                    // 15 times it ends with n = [5,5,2], that is "255".
                    n[t] = n[t] + m[t] * ss[c];
                    d = n[t];
                    e = 0;
                    o = t;
                    do
                    {
                        e = d / to;
                        n[o] = d - e * to;
                        o++;
                        n[o] = n[o] + e;
                        d = n[o];
                    } while (d >= to);
                }
                for (tt = 0; tt < y; tt++)
                {
                    // Multiplies the power by `from`; the next loop normalises its carries.
                    m[tt] = m[tt] * from;
                }
                for (p = 0; p < y; p++)
                {
                    f = m[p];
                    e = 0;
                    q = p;
                    do
                    {
                        e = f / to;
                        m[q] = f - e * to;
                        q++;
                        m[q] = m[q] + e;
                        f = m[q];
                    } while (f >= to);
                }
            }
            z = String.Empty;
            bool ff = false;
            // Writes digits from most to least significant and skips leading zeros. Values 10 and
            // above map to 'A' onward.
            for (x = y; x >= 0; x--)
            {
                if (n[x] != 0)
                {
                    ff = true;
                }
                if (ff)
                {
                    if (n[x] < 10)
                    {
                        z += ((char)(n[x] + 48));
                    }
                    else
                    {
                        z += ((char)(n[x] + 65 - 10));
                    }
                }
            }
            // A value of zero leaves z empty, so it is returned as "0".
            if (String.IsNullOrEmpty(z))
            {
                return "0";
            }
            else
            {
                return z;
            }
        }
    }

    /// <summary>
    /// Holds the data for one variable found in a text: its name, extension, arguments, replacement
    /// string and position.
    /// </summary>
    public class StringVariable
    {
        private string m_name;
        private string m_extension;
        private string[] m_arguments;
        private string m_replaceString;
        private int m_position;

        public StringVariable()
        {
        }

        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public string Extension
        {
            get { return m_extension; }
            set { m_extension = value; }
        }

        public string[] Arguments
        {
            get { return m_arguments; }
            set { m_arguments = value; }
        }

        public string ReplaceString
        {
            get { return m_replaceString; }
            set { m_replaceString = value; }
        }

        public int Position
        {
            get { return m_position; }
            set { m_position = value; }
        }

        /// <summary>
        /// Derived from ReplaceString, so it changes whenever ReplaceString does, and it is 0 while
        /// that is null.
        /// </summary>
        public int Length
        {
            get
            {
                return ReplaceString == null ? 0 : ReplaceString.Length;
            }
        }
    }

}
