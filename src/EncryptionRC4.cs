/*
 * Decrypts hex-encoded RC4 ciphertext into UTF-8 text; EncKey reads the RC4Key app setting, which
 * is null if that setting is absent.
 */
using System;
using System.Text;

public class EncryptionRC4
{
	public string EncKey
	{
		get { return Functions.GetAppSettingValue("RC4Key"); }
	}

	// RC4 over hex text
	public string Decrypt(string hexText, string key)
	{
		byte[] k = Encoding.UTF8.GetBytes(key);
		byte[] s = new byte[256];
		for (int n = 0; n < 256; n++)
			s[n] = (byte)n;
		for (int n = 0, j = 0; n < 256; n++)
		{
			j = (j + s[n] + k[n % k.Length]) & 255;
			byte t = s[n]; s[n] = s[j]; s[j] = t;
		}

		// Each two hex digits make one byte, so an odd trailing digit is ignored; an empty key
		// throws DivideByZeroException in the key schedule.
		byte[] data = new byte[hexText.Length / 2];
		for (int n = 0, i = 0, j = 0; n < data.Length; n++)
		{
			i = (i + 1) & 255;
			j = (j + s[i]) & 255;
			byte t = s[i]; s[i] = s[j]; s[j] = t;
			data[n] = (byte)(Convert.ToByte(hexText.Substring(n * 2, 2), 16) ^ s[(s[i] + s[j]) & 255]);
		}
		return Encoding.UTF8.GetString(data);
	}
}
