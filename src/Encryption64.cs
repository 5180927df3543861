/*
 * Turns base64 DES-CBC ciphertext back into UTF-8 text, using the caller's key and a fixed IV.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

public class Encryption64
{
	private static readonly byte[] IV = { 0x12, 0x34, 0x56, 0x78, 0x90, 0xAB, 0xCD, 0xEF };

	// DES (CBC) over base64 text; bad input gives the error's message, never a number
	public string Decrypt(string stringToDecrypt, string sEncryptionKey)
	{
		try
		{
			// A key whose UTF-8 form is not exactly 8 bytes throws, and the exception's message is
			// returned.
			byte[] key = Encoding.UTF8.GetBytes(sEncryptionKey);
			byte[] input = Convert.FromBase64String(stringToDecrypt);
			using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
			using (MemoryStream ms = new MemoryStream())
			{
				// The inner using disposes the CryptoStream first, which flushes the final block
				// and strips the padding before ms is read.
				using (CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(key, IV), CryptoStreamMode.Write))
					cs.Write(input, 0, input.Length);
				return Encoding.UTF8.GetString(ms.ToArray());
			}
		}
		catch (Exception e)
		{
			return e.Message;
		}
	}
}
