using System.Security.Cryptography;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Makes the one-time pins mailed to users.
    /// </summary>
    public class OTPHandler
    {
        public const int OTPLength = 6;

        /// <summary>
        /// A random pin of OTPLength digits.
        /// </summary>
        public string GenerateOTP()
        {
            var digits = new char[OTPLength];
            var buffer = new byte[4];
            using (var rng = RandomNumberGenerator.Create())
            {
                for (int i = 0; i < OTPLength; i++)
                {
                    uint value;
                    // Values at or above the largest multiple of 10 are drawn again, so every
                    // digit is equally likely.
                    do
                    {
                        rng.GetBytes(buffer);
                        value = System.BitConverter.ToUInt32(buffer, 0);
                    } while (value >= uint.MaxValue - (uint.MaxValue % 10));
                    digits[i] = (char)('0' + (value % 10));
                }
            }
            return new string(digits);
        }
    }
}
