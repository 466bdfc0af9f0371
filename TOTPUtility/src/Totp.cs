using OtpNet;

namespace TOTP
{
    /// <summary>
    /// RFC 6238 code generator over a base32 secret. Mode 1 is HMAC-SHA1 and mode 2 is
    /// HMAC-SHA256. The HMAC, counter and base32 work is done by Otp.NET.
    /// </summary>
    public class Totp
    {
        private readonly OtpNet.Totp totp;

        /// <summary>
        /// Throws ArgumentException when the secret is empty or not base32.
        /// </summary>
        public Totp(string secret, int step, int digits, int mode)
        {
            totp = new OtpNet.Totp(Base32Encoding.ToBytes(secret), step,
                                   mode == 2 ? OtpHashMode.Sha256 : OtpHashMode.Sha1, digits);
        }

        public string getCodeString()
        {
            return totp.ComputeTotp();
        }

        public static string ToBase32String(byte[] data)
        {
            return Base32Encoding.ToString(data);
        }
    }
}
