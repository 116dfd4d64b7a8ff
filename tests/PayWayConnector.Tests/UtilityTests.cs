/*
 * Checks Utility.DecryptParameters with data made by the local Encrypt helper: AES in CBC mode
 * with a zero IV and PKCS7 padding, a base64 key, and a signature that is the encrypted MD5 hash
 * of the plain query string.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PayWayConnector.App_Code;
using Xunit;

namespace PayWayConnector.Tests
{
	public class UtilityTests
	{
		/// <summary>
		/// 16 key bytes give AES-128.
		/// </summary>
		private static readonly byte[] Key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
		private static readonly byte[] Parameters = Encoding.ASCII.GetBytes("payment_reference=INV-1001&summary_code=0&response_text=Approved+or+completed");

		// As PayWay encrypts: AES-128-CBC with a zero IV
		private static string Encrypt(byte[] plain)
		{
			// RijndaelManaged with its default 128-bit block is AES.
			var aes = new RijndaelManaged { Key = Key, IV = new byte[16], Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 };
			return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
		}

		[Fact]
		public void DecryptParametersReturnsPayWaysSignedNameValuePairs()
		{
			var signature = Encrypt(MD5.Create().ComputeHash(Parameters));

			var parameters = Utility.DecryptParameters(Convert.ToBase64String(Key), Encrypt(Parameters), signature);

			Assert.Equal(3, parameters.Count);
			Assert.Equal("INV-1001", parameters["payment_reference"]);
			Assert.Equal("0", parameters["summary_code"]);
			// The "+" in the encrypted query string is expected to decode to a space.
			Assert.Equal("Approved or completed", parameters["response_text"]);
		}

		[Fact]
		public void DecryptParametersRefusesAWrongSignature()
		{
			// The signature is made over different text, so its hash does not match the data and
			// the method is expected to throw.
			var signature = Encrypt(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes("payment_reference=INV-9999")));

			Assert.Throws<CryptographicException>(() => Utility.DecryptParameters(Convert.ToBase64String(Key), Encrypt(Parameters), signature));
		}
	}
}
