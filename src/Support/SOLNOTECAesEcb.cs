/*
 * Wraps the framework Aes class in ECB mode as static helpers. All four encrypt and decrypt
 * overloads pass through crypt, which builds and disposes a fresh Aes object for each call and
 * returns the result of one TransformFinalBlock. encryptor instead hands back a reusable encrypt
 * transform with no padding. The static onConsole sink is shared by every caller and receives only
 * lengths and flags.
 */
using System;
using System.Security.Cryptography;

namespace SOLNOTEC.Support {
	static public class SOLNOTECAesEcb {

		/// <summary>
		/// Process-wide and settable by any caller; messages carry lengths, offsets and flags,
		/// never key or data bytes.
		/// </summary>
		public static Action<string> onConsole;

		/// <summary>
		/// Encrypt full buffer with key using AES Electronic Code Book mode.
		/// </summary>
		/// <param name="key">Is the top/initial Key used for encryption/decryption</param>
		/// <param name="data">Is the data to be encrypted/decrypted</param>
		/// <param name="padding">Is true to use PKCS7 padding, or false with no padding (Memory Layout)</param>
		/// <returns>Encrypted data or decrypted data respectively</returns>
		public static byte[] encrypt(byte[] key, byte[] data, bool padding = true) {
			// Encrypts the whole array. With padding, 20 bytes become 32 and exactly 16 bytes also
			// become 32, because PKCS7 adds a full block when the input is already aligned.
			onConsole?.Invoke(string.Format("data:{0} padding:{1}", data == null ? 0 : data.Length, padding));
			return crypt(key, data, 0, data.Length, true, padding);
		}
		/// <summary>
		/// Encrypt buffer section with key using AES Electronic Code Book mode.
		/// </summary>
		/// <param name="key">Is the top/initial Key used for encryption/decryption</param>
		/// <param name="data">Is the data to be encrypted/decrypted</param>
		/// <param name="offset">Is the offset index of the data to be encrypted/encrypted</param>
		/// <param name="count">Is the count or length of data to be encrypted/decrypted</param>
		/// <returns>Encrypted data or decrypted data respectively</returns>
		public static byte[] encrypt(byte[] key, byte[] data, int offset, int count, bool padding = true) {
			// Encrypts count bytes starting at offset. Without padding, count must be a multiple
			// of 16 or TransformFinalBlock throws.
			onConsole?.Invoke(string.Format("count:{0} offest:{1} padding:{2}", count, offset, padding));
			return crypt(key, data, offset, count, true, padding);
		}
		/// <summary>
		/// Decrypt full buffer with key using AES Electronic Code Book mode.
		/// </summary>
		/// <param name="key">Is the top/initial Key used for encryption/decryption</param>
		/// <param name="data">Is the data to be encrypted/decrypted</param>
		/// <returns>Encrypted data or decrypted data respectively</returns>
		public static byte[] decrypt(byte[] key, byte[] data, bool padding = true) {
			// With padding, the PKCS7 bytes are checked and removed, so 32 bytes of ciphertext can
			// yield 20. The input must be whole 16-byte blocks either way.
			onConsole?.Invoke(string.Format("data:{0} padding:{1}", data == null ? 0 : data.Length, padding));
			return crypt(key, data, 0, data.Length, false, padding);
		}
		/// <summary>
		/// Decrypt buffer section with key using AES Electronic Code Book mode.
		/// </summary>
		/// <param name="key">Is the top/initial Key used for encryption/decryption</param>
		/// <param name="data">Is the data to be encrypted/decrypted</param>
		/// <param name="offset">Is the offset index of the data to be encrypted/encrypted</param>
		/// <param name="count">Is the count or length of data to be encrypted/decrypted</param>
		/// <returns>Encrypted data or decrypted data respectively</returns>
		public static byte[] decrypt(byte[] key, byte[] data, int offset, int count, bool padding = true) {
			// Decrypts count bytes from offset; the padding flag must match the one used to
			// encrypt.
			onConsole?.Invoke(string.Format("count:{0} offest:{1} padding:{2}", count, offset, padding));
			return crypt(key, data, offset, count, false, padding);
		}
		/// <summary>
		/// Creator of Encryptor using key
		/// </summary>
		/// <param name="key"></param>
		/// <returns>creator of encryptor...</returns>
		public static ICryptoTransform encryptor(byte[] key) {
			// The key must be 16, 24 or 32 bytes or the Key setter throws. With no padding, every
			// block passed to the transform must be a whole 16-byte block.
			onConsole?.Invoke(string.Format("key:{0}", key == null ? 0 : key.Length));
			var aes = Aes.Create();
			aes.Mode = CipherMode.ECB;
			aes.Padding = PaddingMode.None;
			aes.Key = key;
			return aes.CreateEncryptor();
		}
		private static byte[] crypt(byte[] key, byte[] data, int offset, int count, bool isEncrypt, bool padding) {
			onConsole?.Invoke(string.Format("count:{0} offest:{1} isEncrypt:{2} padding:{3}", count, offset, isEncrypt, padding));
			using (var aes = Aes.Create())
			{
				aes.Mode = CipherMode.ECB;
				// PKCS7 when padding is requested, otherwise none, in which case the input must
				// already be block-aligned.
				aes.Padding = padding ? PaddingMode.PKCS7 : PaddingMode.None;
				aes.Key = key;
				using (var crypto = isEncrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
				{
					// Processes the whole range in one call and returns a new array. The transform
					// and the Aes object are disposed when the using blocks close.
					return crypto.TransformFinalBlock(data, offset, count);
				}
			}
		}
	}
}
