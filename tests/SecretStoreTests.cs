/*
 * Runs the persistent store end to end against the real per-user registry and certificate store.
 * Accounts saved by storeSecrets must come back from fetchSecrets and must not be readable in the
 * registry. A reset removes the certificate, and a replaced wrapped key makes fetching fail. xUnit
 * builds a new instance for each test, so the constructor's reset runs before every one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using TOTPUtility;
using Xunit;

namespace TOTPUtility.Tests
{
    /// <summary>
    /// These tests share the user's registry and certificate store, so they stay in one class and
    /// each starts from a reset.
    /// </summary>
    public class SecretStoreTests
    {
        private const string Issue = "CN=tester -  B-Key Authenticator";

        public SecretStoreTests()
        {
            // Cleaning first removes state left by earlier runs. initAES then sets up a fresh
            // store for storeSecrets and fetchSecrets.
            TOTPSecretUtil.cleanPRILAFENData(Issue);
            TOTPSecretUtil.initAES(Issue);
        }

        [Fact]
        public void StoredAccountsComeBackAndAreNotKeptInClear()
        {
            TOTPSecretUtil.storeSecrets(new List<TOTPObj>
            {
                TOTPObj.TOTPObjFactory("alice", "GitHub", "JBFHX9CSUMMI2IFV", 1),
                TOTPObj.TOTPObjFactory("bob", "Google", "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ", 1)
            }, Issue);

            List<TOTPObj> fetched = TOTPSecretUtil.fetchSecrets(Issue);

            Assert.Equal(new[] { "alice", "bob" }, fetched.Select(t => t.Name));
            Assert.Equal(new[] { "JBFHX9CSUMMI2IFV", "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ" }, fetched.Select(t => t.Secret));
            // The code depends on the current time, so only its six-digit form is checked.
            Assert.All(fetched, t => Assert.Matches("^[0-9]{6}$", t.Totp));
            // The registry value is base64 text. Decoding it shows the stored text, which must
            // contain neither the secret nor the account name.
            string stored = TOTPSecretUtil.Base64Decode((string)AppKey().GetValue("totpsecrets"));
            Assert.DoesNotContain("JBFHX9CSUMMI2IFV", stored);
            Assert.DoesNotContain("alice", stored);
        }

        [Fact]
        public void ResetRemovesTheCertificateAndEmptiesTheList()
        {
            TOTPSecretUtil.storeSecrets(new List<TOTPObj> { TOTPObj.TOTPObjFactory("alice", "GitHub", "JBFHX9CSUMMI2IFV", 1) }, Issue);

            TOTPSecretUtil.cleanPRILAFENData(Issue);

            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // The certificate is found by a substring of the name used in Issue, so any leftover
            // certificate with that name fails the test.
            Assert.DoesNotContain(store.Certificates.Cast<X509Certificate2>(), c => c.SubjectName.Name.Contains("B-Key Authenticator"));
            // initAES runs again after the reset, and an empty list shows the old accounts went
            // with the old store.
            TOTPSecretUtil.initAES(Issue);
            Assert.Empty(TOTPSecretUtil.fetchSecrets(Issue));
        }

        [Fact]
        public void SymsecretThatNoLongerUnwrapsMakesFetchThrow()
        {
            TOTPSecretUtil.storeSecrets(new List<TOTPObj> { TOTPObj.TOTPObjFactory("alice", "GitHub", "JBFHX9CSUMMI2IFV", 1) }, Issue);
            // symsecret is overwritten with bytes the certificate's key never wrapped. ThrowsAny
            // accepts whatever exception type the failed unwrap raises.
            AppKey().SetValue("symsecret", Convert.ToBase64String(new byte[256]));

            Assert.ThrowsAny<Exception>(() => TOTPSecretUtil.fetchSecrets(Issue));
        }

        /// <summary>
        /// The key is opened writable because one test changes symsecret.
        /// </summary>
        private static RegistryKey AppKey()
        {
            return Registry.CurrentUser.OpenSubKey(@"Software\B-Key Authenticator", true);
        }
    }
}
