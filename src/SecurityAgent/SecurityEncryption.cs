/*
 * Encrypts and decrypts strings with AES and represents the ciphertext as Base64 text. Both
 * directions build the same key from _seed through GetKey and use the same _iv, so whatever
 * EncryptValue produces can be read back by DecryptValue in any process using this class. The one
 * shared Aes instance supplies the legal key sizes and creates a new encryptor or decryptor on
 * each call.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace NorvaTra.SecurityAgent
{
    public class SecurityEncryption
    {
        private static readonly String _seed = "ENCRYPTION_SEED_PLACEHOLDER";
        private static readonly SymmetricAlgorithm _algorithm = Aes.Create();
        private static readonly byte[] _iv = {
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
            };
        /// <summary>
        /// A null clearText writes nothing to the stream, so it encrypts exactly like "" and
        /// decrypts back to "".
        /// </summary>
        public static string EncryptValue(string clearText)
        {
            var key = GetKey();
            return EncryptAes(clearText, key, _iv);


        }
        public static string DecryptValue(string encryptedText)
        {
            var key = GetKey();
            return DecryptAes(encryptedText, key, _iv);


        }
        private static byte[] GetKey()
        {

            var key = new StringBuilder();
            // Despite its name, maxBytes holds a size in bits, which for AES is at most 256, so
            // the loop runs 256 / 8 = 32 times.
            var maxBytes = _algorithm.LegalKeySizes.Max(l => l.MaxSize);

            var seedLength = 29;
            for (var i = 0; i < maxBytes / 8; i++)
            {
                // The index j = 30i / 256 uses integer division: i=0 gives 0, i=9 gives 270/256 =
                // 1, and i=31 gives 930/256 = 3. Only the first four characters of _seed are
                // therefore used.
                var j = (i * seedLength + i) / maxBytes;
                key.Append(_seed[j]);

            }
            // The 32 characters become a 32-byte key only when each one is a single byte in UTF-8,
            // and CreateEncryptor needs that legal size.
            return Encoding.UTF8.GetBytes(key.ToString());

        }
        private static string EncryptAes(string clearText, byte[] key, byte[] iV)
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var cryptoStream = new CryptoStream(memoryStream, _algorithm.CreateEncryptor(key, iV), CryptoStreamMode.Write))
                using (var writer = new StreamWriter(cryptoStream))
                {
                    writer.Write(clearText);
                }

                // ToArray is called after the writer and crypto stream are disposed, which writes
                // the final padded block. ToArray still works on the MemoryStream after it has
                // been closed.
                return Convert.ToBase64String(memoryStream.ToArray());
            }
        }
        private static string DecryptAes(string encryptedText, byte[] key, byte[] iV)
        {
            // Input that is not valid Base64 throws FormatException. Ciphertext made with a
            // different key fails in the decryptor, and these exceptions reach the caller.
            using (var memoryStream = new MemoryStream(Convert.FromBase64String(encryptedText)))
            using (var cryptoStream = new CryptoStream(memoryStream, _algorithm.CreateDecryptor(key, iV), CryptoStreamMode.Read))
            using (var reader = new StreamReader(cryptoStream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
