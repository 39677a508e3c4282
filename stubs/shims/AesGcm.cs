// Stands in for System.Security.Cryptography.AesGcm, which .NET Framework lacks; the work is
// BouncyCastle's GCM mode over AES.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography;

internal sealed class AesGcm : IDisposable
{
	private readonly byte[] _key;
	private readonly int _tagSizeInBytes;

	public AesGcm(byte[] key, int tagSizeInBytes)
	{
		_key = (byte[])key.Clone();
		_tagSizeInBytes = tagSizeInBytes;
	}

	public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag)
	{
		var output = Run(true, nonce, plaintext);
		Array.Copy(output, 0, ciphertext, 0, plaintext.Length);
		Array.Copy(output, plaintext.Length, tag, 0, _tagSizeInBytes);
	}

	/// <summary>A wrong key or altered bytes throw CryptographicException, as on .NET.</summary>
	public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext)
	{
		var input = new byte[ciphertext.Length + tag.Length];
		Array.Copy(ciphertext, input, ciphertext.Length);
		Array.Copy(tag, 0, input, ciphertext.Length, tag.Length);
		try { Array.Copy(Run(false, nonce, input), plaintext, ciphertext.Length); }
		catch (InvalidCipherTextException ex) { throw new CryptographicException(ex.Message, ex); }
	}

	// GCM writes the ciphertext followed by the tag, and reads them back in that order.
	private byte[] Run(bool encrypt, byte[] nonce, byte[] input)
	{
		var gcm = new GcmBlockCipher(AesUtilities.CreateEngine());
		gcm.Init(encrypt, new AeadParameters(new KeyParameter(_key), _tagSizeInBytes * 8, nonce));
		var output = new byte[gcm.GetOutputSize(input.Length)];
		var written = gcm.ProcessBytes(input, 0, input.Length, output, 0);
		gcm.DoFinal(output, written);
		return output;
	}

	public void Dispose() => Array.Clear(_key, 0, _key.Length);
}
