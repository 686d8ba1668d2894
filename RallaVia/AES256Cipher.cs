/*
 * Encrypts strings to Base64 text and back with AES, using a key derived from a string and a
 * caller-supplied 16-byte IV. Both directions configure a fresh AesManaged from the same Mode and
 * PaddingMode properties and the same key derivation in GetKeyBytes, so text decodes only with the
 * key, IV and settings used to encode it. The output holds only ciphertext, so the caller must
 * keep the IV; GenerateIV supplies a random one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace RallaVia
{
	class AES256Cipher
	{
		public CipherMode Mode { get; set; }
		public PaddingMode PaddingMode { get; set; }

		/// <summary>
		/// Used when the caller passes a null IV; it is sixteen zero bytes, the AES block size.
		/// </summary>
		readonly byte[] DefaultIV = new byte[16];

		RandomNumberGenerator _rander = RandomNumberGenerator.Create();

		/// <summary>
		/// Get key bytes for encrypt
		/// </summary>
		/// <param name="key">key string</param>
		/// <returns>key bytes</returns>
		private byte[] GetKeyBytes(string key)
		{
			// Builds a 32-byte AES-256 key: the ASCII bytes of the key are padded with zeros or
			// cut to 32. For example "abc" gives 3 bytes plus 29 zeros, and a 40-character key
			// keeps only its first 32 bytes. Characters outside ASCII are replaced by '?'.
			List<Byte> target = new List<byte>();

			var keyBytes = Encoding.ASCII.GetBytes(key);
			var lengthOfAes256Key = 32;

			keyBytes.ToList().ForEach(e => target.Add(e));
			if (keyBytes.Length < lengthOfAes256Key)
			{
				for (int i = keyBytes.Length; i < lengthOfAes256Key; i++)
				{
					target.Add(0);
				}
			}

			return target.Take(lengthOfAes256Key).ToArray();
		}

		public AES256Cipher()
			: this(CipherMode.CBC, PaddingMode.PKCS7)
		{
		}

		public AES256Cipher(CipherMode mode, PaddingMode paddingMode)
		{
			this.Mode = mode;
			this.PaddingMode = paddingMode;
		}

		public byte[] GenerateIV()
		{
			var IV = new byte[16];
			_rander.GetBytes(IV);
			return IV;
		}

		public string EncodeToBase64String(string plainText, string key, byte[] iv)
		{
			if (string.IsNullOrEmpty(plainText))
				return "";

			if (string.IsNullOrEmpty(key))
				throw new ArgumentNullException("key");

			string base64String = ""; // Empty by default
			using (var aes = new AesManaged())
			{
				aes.Mode = this.Mode;
				aes.Padding = this.PaddingMode;
				aes.Key = GetKeyBytes(key);
				aes.IV = iv ?? this.DefaultIV;

				var encryptor = aes.CreateEncryptor();
				using (MemoryStream msEncrypt = new MemoryStream())
				{
					// The CryptoStream must be disposed before ToArray so the final padded block
					// is written; disposing it also closes msEncrypt, but ToArray still works on a
					// closed MemoryStream.
					using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
					using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
					{
						swEncrypt.Write(plainText);
					}

					var encrypted = msEncrypt.ToArray();
					base64String = Convert.ToBase64String(encrypted);
				}

				aes.Clear();
			}

			return base64String;
		}

		public string DecodeFromBase64String(string base64String, string key, byte[] iv)
		{
			if (string.IsNullOrEmpty(base64String))
				return "";

			if (string.IsNullOrEmpty(key))
				throw new ArgumentNullException("key");

			string plainText = "";
			using (var aes = new AesManaged())
			{
				aes.Mode = this.Mode;
				aes.Padding = this.PaddingMode;
				aes.Key = GetKeyBytes(key);
				aes.IV = iv ?? this.DefaultIV;

				var decryptor = aes.CreateDecryptor();

				if (decryptor == null)
				{
					throw new InvalidOperationException("Failed to get AES decryptor.");
				}

				var bytes = Convert.FromBase64String(base64String);

				if (bytes == null || bytes.Count() == 0)
				{
					throw new InvalidOperationException("Failed to turn base64String into bytes.");
				}

				using (MemoryStream msDecrypt = new MemoryStream(bytes))
				using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
				{
					if (csDecrypt == null)
						throw new InvalidOperationException("Failed to decrypt.");

					using (StreamReader srDecrypt = new StreamReader(csDecrypt))
					{
						if (srDecrypt == null)
							throw new InvalidOperationException("Failed to decrypt");

						plainText = srDecrypt.ReadToEnd();
					}
				}

				aes.Clear();
			}

			return plainText;
		}
	}

}
