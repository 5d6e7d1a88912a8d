namespace Quavador.Libraries.Utilities
{
    /// <summary>
    /// The AES variant used by Encryption.EncryptAes and DecryptAes.
    /// </summary>
    public enum EncryptionAesType
    {
        /// <summary>
        /// AES with the key derived from this assembly's strong-name public key.
        /// </summary>
        StandardAes,

        /// <summary>
        /// Rijndael with a key given by the caller.
        /// </summary>
        Rijndael,

        /// <summary>
        /// Same as StandardAes.
        /// </summary>
        Default = StandardAes
    }
}
