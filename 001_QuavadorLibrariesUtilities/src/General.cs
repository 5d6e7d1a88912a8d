namespace Quavador.Libraries.Utilities
{
    /// <summary>
    /// Password encryption of the installation: the older DES format with General's own key, and
    /// the AES format of Encryption on reading.
    /// </summary>
    public static class General
    {
        public static string Encrypt(string data)
        {
            return Encryption.Encrypt(data, _key);
        }

        /// <summary>
        /// Reads the DES format; where that gives nothing, the AES one that Config.SetValue stores.
        /// </summary>
        public static string Decrypt(string data)
        {
            string decrypted = Encryption.Decrypt(data, _key);
            if (string.IsNullOrEmpty(decrypted))
            {
                decrypted = Encryption.DecryptAes(data);
            }
            return decrypted;
        }

        private static readonly byte[] _key = new byte[] { 251, 25, 86, 45, 65, 80, 143, 93 };
    }
}
