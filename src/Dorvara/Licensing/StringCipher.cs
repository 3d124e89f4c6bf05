using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Dorvara.Licensing
{
	/// <summary>
	/// The licence protocol's encryption: a key of keySize bits derived from the pass phrase and salt
	/// with the named hash over passwordIterations rounds, and Rijndael in CBC mode with initVector.
	/// </summary>
	internal static class StringCipher
	{
		/// <summary>
		/// Returns the cipher text as Base64.
		/// </summary>
		public static string Encrypt(string plainText, string passPhrase, string saltValue, string hashAlgorithm,
			int passwordIterations, string initVector, int keySize)
		{
			byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
			using (ICryptoTransform encryptor = CreateCipher(passPhrase, saltValue, hashAlgorithm, passwordIterations, initVector, keySize).CreateEncryptor())
			using (MemoryStream memoryStream = new MemoryStream())
			{
				using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
				{
					cryptoStream.Write(plainBytes, 0, plainBytes.Length);
				}
				return Convert.ToBase64String(memoryStream.ToArray());
			}
		}

		/// <summary>
		/// Takes Base64 cipher text back to the plain text.
		/// </summary>
		public static string Decrypt(string cipherText, string passPhrase, string saltValue, string hashAlgorithm,
			int passwordIterations, string initVector, int keySize)
		{
			byte[] cipherBytes = Convert.FromBase64String(cipherText);
			using (ICryptoTransform decryptor = CreateCipher(passPhrase, saltValue, hashAlgorithm, passwordIterations, initVector, keySize).CreateDecryptor())
			using (CryptoStream cryptoStream = new CryptoStream(new MemoryStream(cipherBytes), decryptor, CryptoStreamMode.Read))
			using (StreamReader reader = new StreamReader(cryptoStream, Encoding.UTF8))
			{
				return reader.ReadToEnd();
			}
		}

		static SymmetricAlgorithm CreateCipher(string passPhrase, string saltValue, string hashAlgorithm,
			int passwordIterations, string initVector, int keySize)
		{
			PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, Encoding.ASCII.GetBytes(saltValue), hashAlgorithm, passwordIterations);
			return new RijndaelManaged
			{
				Mode = CipherMode.CBC,
				Key = password.GetBytes(keySize / 8),
				IV = Encoding.ASCII.GetBytes(initVector)
			};
		}
	}
}
