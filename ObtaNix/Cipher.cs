using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ObtaNix
{
	/// <summary>
	/// AES with a key derived from the password, as Base64 text of salt, IV, cipher text and an
	/// HMAC of them. Decrypting with another password or a damaged text throws.
	/// </summary>
	public static class Cipher
	{
		private const int SaltSize = 16;
		private const int MacSize = 32;
		private const int Iterations = 10000;

		public static string Encrypt(string Text, string Password)
		{
			byte[] salt = new byte[SaltSize];
			using (var rng = RandomNumberGenerator.Create())
				rng.GetBytes(salt);
			using (var aes = Aes.Create())
			{
				byte[] macKey;
				aes.Key = DeriveKeys(Password, salt, out macKey);
				aes.GenerateIV();
				using (var output = new MemoryStream())
				{
					output.Write(salt, 0, salt.Length);
					output.Write(aes.IV, 0, aes.IV.Length);
					using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
					{
						byte[] plain = Encoding.UTF8.GetBytes(Text);
						crypto.Write(plain, 0, plain.Length);
						crypto.FlushFinalBlock();
						byte[] data = output.ToArray();
						using (var hmac = new HMACSHA256(macKey))
							return Convert.ToBase64String(data.Concat(hmac.ComputeHash(data)).ToArray());
					}
				}
			}
		}

		public static string Decrypt(string Text, string Password)
		{
			byte[] all = Convert.FromBase64String(Text);
			int ivSize = 16;
			if (all.Length < SaltSize + ivSize + MacSize)
				throw new CryptographicException("The text is too short.");
			byte[] data = all.Take(all.Length - MacSize).ToArray();
			byte[] salt = data.Take(SaltSize).ToArray();
			using (var aes = Aes.Create())
			{
				byte[] macKey;
				aes.Key = DeriveKeys(Password, salt, out macKey);
				using (var hmac = new HMACSHA256(macKey))
				{
					if (!hmac.ComputeHash(data).SequenceEqual(all.Skip(data.Length)))
						throw new CryptographicException("Wrong password or a damaged text.");
				}
				aes.IV = data.Skip(SaltSize).Take(ivSize).ToArray();
				byte[] cipher = data.Skip(SaltSize + ivSize).ToArray();
				using (var decryptor = aes.CreateDecryptor())
					return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
			}
		}

		/// <summary>
		/// The AES key, and a second key for the HMAC, from the password and salt.
		/// </summary>
		private static byte[] DeriveKeys(string Password, byte[] Salt, out byte[] MacKey)
		{
			using (var derive = new Rfc2898DeriveBytes(Password, Salt, Iterations, HashAlgorithmName.SHA256))
			{
				byte[] key = derive.GetBytes(32);
				MacKey = derive.GetBytes(32);
				return key;
			}
		}
	}
}
