/*
 * Encrypts and decrypts strings with three schemes. DES uses a caller key and the fixed IV field,
 * with Base64 text. "Standard" AES takes its key and IV from a Rfc2898DeriveBytes derivation over
 * the executing assembly's strong-name public key and the Salt field, also with Base64 text.
 * Rijndael ECB uses a caller key string, with hex text. The AES methods are selected through
 * EncryptAes and DecryptAes by an EncryptionAesType value. On failure the decrypt methods and the
 * AES encrypt methods return an empty string instead of throwing.
 */
using System;
using System.Data;
using System.Security.Cryptography;
using System.Security.Policy;
using System.IO;
using System.Text;

using System.Windows.Forms;

namespace Quavador.Libraries.Utilities
{
	/// <summary>
	/// Symmetric encryption helpers (DES and AES)
	/// </summary>
	public static class Encryption
	{
        /// <summary>
        /// byKey must be a valid DES key of 8 bytes, or CreateEncryptor throws. This method has no
        /// catch, so a bad key or null data throws to the caller. With the default PKCS7 padding, 5
        /// ASCII characters become one 8-byte block and 12 Base64 characters.
        /// </summary>
        public static string Encrypt(string data, byte[] byKey)
        {
            SConvert.CA();

            using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
            {
                byte[] inputByteArray = Encoding.UTF8.GetBytes(data);
                MemoryStream ms = new MemoryStream();
                using (CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(byKey, IV),CryptoStreamMode.Write))
                {
                    // Write the byte array into the crypto stream
                    // (It will end up in the memory stream)
                    cs.Write(inputByteArray, 0, inputByteArray.Length);
                    // Get the data back from the memory stream, and into a string
                    cs.FlushFinalBlock();
                    // FlushFinalBlock writes the padded last block into ms first. ToArray runs
                    // before the using blocks dispose the streams.
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }
                              
        /// <summary>
        /// Decrypts only with the same key and IV that Encrypt used. Bad Base64, a wrong key or a
        /// bad padding is caught and gives an empty string, as null or empty input also does.
        /// </summary>
        public static string Decrypt(string data, byte[] byKey)
        {
            SConvert.CA();
            if (string.IsNullOrEmpty(data))
                return string.Empty;
            try
            {
                //Get Input array as Base64 encoded string,convert it
                //to a memory stream of balanced bytes
                
                byte[] inputByteArray = Convert.FromBase64String(data);
                //Create a Crytpo class
                
                using (DESCryptoServiceProvider des = new
                DESCryptoServiceProvider())
                {
                    MemoryStream ms = new MemoryStream();
                    //Create a CryptoStream using the MemoryStream 
                    using (CryptoStream cs = new CryptoStream(ms,
                                                       des.CreateDecryptor(byKey, IV),
                                                       CryptoStreamMode.Write))
                    {
                        //and Dectyption key.
                        //Write the inputString to the CryptoStream
                        cs.Write(inputByteArray, 0, inputByteArray.Length);
                        //Release resources, and flush the final block through the DecyptionStream
                        cs.FlushFinalBlock();
                        //Create a return encoding class 
                        
                        return Encoding.UTF8.GetString(ms.ToArray());
                    }
                }
            }
            catch
            {
                
            }
            return string.Empty;
        }
        /// <summary>
        /// Returns the first StrongName in the evidence, or null if the assembly has none. A null
        /// makes the standard AES methods throw at PublicKey, and their catch turns that into an
        /// empty string.
        /// </summary>
        private static StrongName GetStrongName(Evidence evidence)
        {

            foreach (var item in evidence)
            {

                if (item is StrongName)
                {
                    return item as StrongName;
                }

            }

            return null;

        }

        /// <summary>
        /// rijndaelKey is used only by the Rijndael branch. EncryptionAesType values other than
        /// these two return an empty string.
        /// </summary>
        public static string EncryptAes(string input, EncryptionAesType aesType = EncryptionAesType.StandardAes, string rijndaelKey=null)
        {
            switch (aesType)
            {
                case EncryptionAesType.StandardAes:
                    return EncryptAesStandard(input);
                case EncryptionAesType.Rijndael:
                    return EncryptAesRijndael(input, rijndaelKey);
            }
            return string.Empty;
        }
        private static string EncryptAesRijndael(string input, string key)
        {
            // The 100 limit counts characters, not UTF-8 bytes. A blank key also returns an empty
            // string.
            if (input.Length > 100 || string.IsNullOrWhiteSpace(key))
            {
                return string.Empty;
            }
            try
            {
                byte[] originalData = Encoding.UTF8.GetBytes(input);
                byte[] keyBytes = Encoding.UTF8.GetBytes(key);
                // The Key setter accepts only 16, 24 or 32 bytes and resets the key size to match.
                // Other lengths throw, and the catch returns empty. With Zeros padding, "abc" (3
                // bytes) is filled out to one 16-byte block, so the output is 32 hex characters.
                using (var rijndael = new RijndaelManaged
                {
                    KeySize = 128,
                    BlockSize = 128,
                    Mode = CipherMode.ECB,
                    Padding = PaddingMode.Zeros,
                    Key = keyBytes
                })
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        var cryptoStream = new CryptoStream(memoryStream, rijndael.CreateEncryptor(), CryptoStreamMode.Write);
                        cryptoStream.Write(originalData, 0, originalData.Length);
                        cryptoStream.Flush();
                        // Close flushes the zero-padded final block. ToArray still works on the
                        // MemoryStream after the crypto stream has closed it.
                        cryptoStream.Close();
                        return ByteToHex(memoryStream.ToArray());
                    }
                }



            }
            catch
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Writes each byte as two lowercase hex digits: 10 becomes "a" and is padded to "0a", and
        /// 255 becomes "ff".
        /// </summary>
        private static string ByteToHex(byte[] content)
        {
            StringBuilder sb = new StringBuilder(content.Length * 3);
            foreach (byte b in content)
            {
                sb.Append(Convert.ToString(b, 16).PadLeft(2,'0'));
            }
            return sb.ToString();
        }
        /// <summary>
        /// Spaces are removed first, then pairs are parsed, so "0a ff" gives {10, 255}. An odd
        /// length makes the last Substring throw, which the caller catches.
        /// </summary>
        private static byte[] HexToByte(string msg)
        {
            msg = msg.Replace(" ", "");
            byte[] comBuffer = new byte[msg.Length / 2];
            for (int i = 0; i < msg.Length; i += 2)
            {
                comBuffer[i / 2] = Convert.ToByte(msg.Substring(i, 2), 16);
            }
            return comBuffer;
        }
        private static string EncryptAesStandard(string input)
        {
            if (input.Length > 100)
            {
                return string.Empty;
            }
            try
            {
                byte[] bytesToBeEncrypted = Encoding.UTF8.GetBytes(input);
                
                using (var provider = new AesManaged())
                {
                    // The key material depends on the executing assembly's public key. The same
                    // data can only be decrypted by code that runs in an assembly signed with that
                    // key.
                    var key = new Rfc2898DeriveBytes(GetStrongName(System.Reflection.Assembly.GetExecutingAssembly().Evidence).PublicKey.ToString(), Salt);
                    provider.BlockSize = provider.LegalBlockSizes[0].MaxSize;
                    provider.KeySize = provider.LegalKeySizes[0].MaxSize;
                    // For AesManaged these give a 128-bit block and a 256-bit key. The first 32
                    // derived bytes become the key and the next 16 the IV, so DecryptAesStandard
                    // must draw them in the same order.
                    provider.Key = key.GetBytes(provider.KeySize / 8);
                    provider.IV = key.GetBytes(provider.BlockSize / 8);
                    using (MemoryStream stream = new MemoryStream())
                    {
                        var cryptoStream = new CryptoStream(stream, provider.CreateEncryptor(), CryptoStreamMode.Write);
                        cryptoStream.Write(bytesToBeEncrypted, 0, bytesToBeEncrypted.Length);
                        cryptoStream.Flush();
                        cryptoStream.Close();
                        return Convert.ToBase64String(stream.ToArray());
                    }
                }


            }
            catch
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Decryption uses Padding None. The zero bytes added by Zeros padding therefore survive
        /// and are stripped at the end. The ciphertext length must be a multiple of 16.
        /// </summary>
        private static string DecryptAesRijndael(string input, string key)
        {
            if (string.IsNullOrEmpty(input) || string.IsNullOrWhiteSpace(key))
            {
                return string.Empty;
            }
            try
            {
                byte[] originalData = HexToByte(input);
                byte[] keyBytes = Encoding.UTF8.GetBytes(key);
                using (var rijndael = new RijndaelManaged
                {
                    KeySize = 128,
                    BlockSize = 128,
                    Mode = CipherMode.ECB,
                    Padding = PaddingMode.None,
                    Key = keyBytes
                })
                {
                    byte[] buf = new byte[originalData.Length];
                    using (MemoryStream memoryStream = new MemoryStream(originalData))
                    {
                        var cryptoStream = new CryptoStream(memoryStream, rijndael.CreateDecryptor(), CryptoStreamMode.Read);
                        // One Read into a buffer the size of the ciphertext. size is the number of
                        // plaintext bytes it returned.
                        int size = cryptoStream.Read(buf, 0, buf.Length);
                        try
                        {
                            cryptoStream.Flush();
                            cryptoStream.Close();
                        }
                        catch (IndexOutOfRangeException)
                        {                        
                            return string.Empty;
                        }
                        // Replace removes every NUL character, which covers the padding and also
                        // any NUL that was in the original text.
                        return Encoding.UTF8.GetString(buf, 0, size).Replace("\0", "");
                    }
                }

            }
            catch
            {
                return string.Empty;
            }
        }
        public static string DecryptAes(string input, EncryptionAesType aesType = EncryptionAesType.StandardAes, string rijndaelKey = null)
        {
            switch (aesType)
            {
                case EncryptionAesType.StandardAes:
                    return DecryptAesStandard(input);
                case EncryptionAesType.Rijndael:
                    return DecryptAesRijndael(input, rijndaelKey);
            }
            return string.Empty;
        }
        /// <summary>
        /// Takes the key and IV from the same derivation as EncryptAesStandard. Close writes the
        /// final block and removes the PKCS7 padding. A wrong key or altered data throws, and the
        /// outer catch turns that into an empty string.
        /// </summary>
        public static string DecryptAesStandard(string base64Input)
        {
            if (string.IsNullOrEmpty(base64Input))
                return string.Empty;
            try
            {
                byte[] bytesToBeDecrypted = Convert.FromBase64String(base64Input);
                using (var provider = new AesManaged())
                {
                    var key = new Rfc2898DeriveBytes(GetStrongName(System.Reflection.Assembly.GetExecutingAssembly().Evidence).PublicKey.ToString(), Salt);
                    provider.BlockSize = provider.LegalBlockSizes[0].MaxSize;
                    provider.KeySize = provider.LegalKeySizes[0].MaxSize;
                    provider.Key = key.GetBytes(provider.KeySize / 8);
                    provider.IV = key.GetBytes(provider.BlockSize / 8);
                    using (var stream = new MemoryStream())
                    {
                        var cryptoStream = new CryptoStream(stream, provider.CreateDecryptor(), CryptoStreamMode.Write);
                        cryptoStream.Write(bytesToBeDecrypted, 0, bytesToBeDecrypted.Length);
                        try
                        {
                            cryptoStream.Flush();
                            cryptoStream.Close();
                        }
                        catch (IndexOutOfRangeException)
                        {
                            return string.Empty;
                        }

                        // ToArray is read after Close, which MemoryStream allows.
                        var result = stream.ToArray();
                        return Encoding.UTF8.GetString(result, 0, result.Length);
                    }
                }
            }
            catch
            {
                return string.Empty;
            }
        }  

		#region پارامتر های متغیر

        /// <summary>
        /// The IV is shared by DES Encrypt and Decrypt. Changing it makes existing DES ciphertext
        /// undecryptable.
        /// </summary>
        private static byte[] IV = new byte[] { 19, 20, 166, 127, 147, 251, 1, 193 };
        /// <summary>
        /// The same salt is used by both standard AES methods. Changing it changes the derived key
        /// and IV for all stored data.
        /// </summary>
        private static byte[] Salt = Encoding.UTF8.GetBytes("SALT_PLACEHOLDER");
		#endregion
	}
}
