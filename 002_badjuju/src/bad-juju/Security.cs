namespace eltero
{
    using System;
    using System.Text;

    /// <summary>
    /// reversible salted encoding of text kept on the device (UTF-8 bytes XOR the salt's bytes, then Base64)
    /// </summary>
    public static class Security
    {
        public static string Encode(string text, string salt)
        {
            return Convert.ToBase64String(xor(Encoding.UTF8.GetBytes(text), salt));
        }

        /// <summary>
        /// returns null if text is not an encoding
        /// </summary>
        public static string Decode(string text, string salt)
        {
            try
            {
                return Encoding.UTF8.GetString(xor(Convert.FromBase64String(text), salt));
            }
            catch (FormatException)
            {
                return null;
            }
        }

        static byte[] xor(byte[] data, string salt)
        {
            byte[] key = Encoding.UTF8.GetBytes(salt);
            for (int i = 0; i < data.Length; ++i)
            {
                data[i] ^= key[i % key.Length];
            }
            return data;
        }
    }
}
