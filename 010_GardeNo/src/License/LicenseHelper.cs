using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using GardeNo.Utilities;

namespace GardeNo.License
{
	/// <summary>
	/// Provides license helper.
	/// </summary>
	public static class LicenseHelper
	{
		/// <summary>
		/// Gets the security key.
		/// </summary>
		private static byte[] _key = new byte[]
		{ 
			0x00, 0x00, 0x00, 0x00, 0x00, 
			0x00, 0x00, 0x00, 0x00, 0x00, 
			0x00, 0x00, 0x00, 0x00, 0x00, 
			0x00, 0x00, 0x00, 0x00, 0x00, 
			0x00, 0x00, 0x00, 0x00, 0x00, 
			0x00, 0x00, 0x00, 0x00, 0x00, 
			0x00, 0x00, 
		};

		private static readonly byte[] _IV = new byte[] 
		{
			0x00, 0x00, 0x00, 0x00, 
			0x00, 0x00, 0x00, 0x00, 
			0x00, 0x00, 0x00, 0x00, 
			0x00, 0x00, 0x00, 0x00
		};

		#region - Methods -

		/// <summary>
		/// Decrypt the messages from licensor.
		/// </summary>
		/// <param name="message">Message to decrypt.</param>
		/// <param name="initial">Value the decryption key is derived from.</param>
		/// <returns></returns>
		public static string DecryptMessage(string message, string initial)
		{
			var sha1 = new SHA1CryptoServiceProvider();
			var buff = new byte[_key.Length];
			var sel = sha1.ComputeHash(new UnicodeEncoding().GetBytes(initial));

			if (sel.Length < buff.Length)
			{
				Array.ConstrainedCopy(sel, 0, buff, 0, sel.Length);
				Array.ConstrainedCopy(_key, sel.Length, buff, sel.Length, buff.Length - sel.Length);
			}
			else
			{
				Array.ConstrainedCopy(sel, 0, buff, 0, buff.Length);
			}

			return Decrypt(message, buff);
		}

		/// <summary>
		/// Decrypt the messages from licensor.
		/// </summary>
		/// <param name="message">Message to decrypt.</param>
		/// <param name="key">The decryption key.</param>
		/// <returns></returns>
		private static string Decrypt(string message, byte[] key)
		{
			ArgumentChecker.CheckNotNull(key, nameof(key));

			if (string.IsNullOrEmpty(message))
			{
				return null;
			}

			string retVal;
			try
			{
				var head = base64ToHead(message);
				var crypt = base64ToData(message);
				var DSA = new DSACryptoServiceProvider();

				DSA.FromXmlString(DefaultResources.PUBLIC_KEY);
				if (DSA.VerifyData(crypt, head))
				{
					var rijndael = System.Security.Cryptography.Rijndael.Create();
					rijndael.Key = key;
					rijndael.IV = _IV;

					var ms = new MemoryStream(crypt);
					var cs = new CryptoStream(ms, rijndael.CreateDecryptor(), CryptoStreamMode.Read);

					var byteResult = new byte[crypt.Length];
					var length = cs.Read(byteResult, 0, crypt.Length);
					cs.Close();
					ms.Close();

					retVal = new UnicodeEncoding().GetString(byteResult, 0, length);
				}
				else
				{
					retVal = null;
				}
			}
			catch
			{
				retVal = null;
			}
			return retVal;
		}

		/// <summary>
		/// Gets the head of the message from Base64 buffer.
		/// </summary>
		/// <param name="buff">Buffer containing the message in a signed Base64 format..</param>
		/// <returns></returns>
		private static byte[] base64ToHead(string buff)
		{
			if (string.IsNullOrEmpty(buff))
			{
				return null;
			}

			try
			{
				var retVal = Convert.FromBase64String(buff);
				if (retVal.Length > 25 && retVal[0] > 20)
				{
					var separacion = new byte[retVal[0]];
					Array.Copy(retVal, 1, separacion, 0, separacion.Length);
					return separacion;
				}

				return null;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Gets the data of the message from Base64 buffer.
		/// </summary>
		/// <param name="buff">Buffer containing the message in a signed Base64 format..</param>
		/// <returns></returns>
		private static byte[] base64ToData(string buff)
		{
			if (string.IsNullOrEmpty(buff))
			{
				return null;
			}

			try
			{
				var retVal = Convert.FromBase64String(buff);
				if (retVal.Length > 25 && retVal[0] > 20)
				{
					var separacion = new byte[retVal.Length - retVal[0] - 1];
					Array.Copy(retVal, 1 + retVal[0], separacion, 0, separacion.Length);
					return separacion;
				}

				return null;
			}
			catch
			{
				return null;
			}
		}

		#endregion
	}
}
