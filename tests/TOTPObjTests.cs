/*
 * Checks TOTPObjFactory against a separate RFC 6238 computation. It also checks that the factory
 * returns null for an invalid secret and that toJsonString and the string constructor round-trip
 * the fields.
 */
using System;
using System.Security.Cryptography;
using TOTPUtility;
using Xunit;

namespace TOTPUtility.Tests
{
    public class TOTPObjTests
    {
        // RFC 6238's test keys, as base32 and as ASCII.
        [Theory]
        [InlineData(1, "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ", "12345678901234567890")]
        [InlineData(2, "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZA====",
                    "12345678901234567890123456789012")]
        public void ValidSecretGivesTheRfc6238CodeForNow(int mode, string secret, string key)
        {
            // The counter is read before and after the factory call. If a 30-second boundary falls
            // between them, the code for either counter is accepted.
            long before = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
            string code = TOTPObj.TOTPObjFactory("alice", "GitHub", secret, mode).Totp;
            long after = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;

            Assert.Matches("^[0-9]{6}$", code);
            Assert.Contains(code, new[] { Expected(mode, key, before), Expected(mode, key, after) });
        }

        [Fact]
        public void SecretThatIsNotBase32GivesNull()
        {
            // '!' lies outside the base32 alphabet, so the factory returns null instead of
            // throwing.
            Assert.Null(TOTPObj.TOTPObjFactory("alice", "GitHub", "hello!", 1));
        }

        [Fact]
        public void JsonRoundTripKeepsTheFields()
        {
            TOTPObj original = TOTPObj.TOTPObjFactory("bob", "Google", "JBFHX9CSUMMI2IFV", 2);

            TOTPObj copy = new TOTPObj(original.toJsonString());

            Assert.Equal("bob", copy.Name);
            Assert.Equal("Google", copy.Issuer);
            Assert.Equal("JBFHX9CSUMMI2IFV", copy.Secret);
            Assert.Equal(2, copy.Mode);
        }

        private static string Expected(int mode, string asciiKey, long counter)
        {
            byte[] key = System.Text.Encoding.ASCII.GetBytes(asciiKey);
            // BitConverter uses host byte order; reversing gives the big-endian 8-byte counter,
            // assuming a little-endian host.
            byte[] message = BitConverter.GetBytes(counter);
            Array.Reverse(message);
            HMAC hmac = mode == 1 ? (HMAC)new HMACSHA1(key) : new HMACSHA256(key);
            byte[] hash = hmac.ComputeHash(message);
            // Dynamic truncation uses the low 4 bits of the last byte as an offset from 0 to 15.
            // With SHA-1's 20 bytes, offset+3 reaches at most byte 18.
            int offset = hash[hash.Length - 1] & 0x0F;
            int binary = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16)
                         | (hash[offset + 2] << 8) | hash[offset + 3];
            // The 31-bit value is taken modulo 10^6 and zero-padded, so 1234 becomes "001234".
            return (binary % 1000000).ToString("D6");
        }
    }
}
