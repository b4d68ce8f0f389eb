namespace WelveRio.Helpers
{
    /// <summary>
    /// Encrypts the invitation key and link with a pass phrase; the text is read back with
    /// SecureData.Decrypt and the same pass phrase.
    /// </summary>
    public static class CryptographyHelper
    {
        public static string Encrypt(string plainText, string passPhrase)
        {
            return SecureData.Encrypt(plainText, passPhrase);
        }
    }
}
