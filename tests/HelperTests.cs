/*
 * Tests the helper functions of TOTPUtility that need neither the registry nor the certificate
 * store. It covers byte-array chunking, base32 over a string's UTF-16 bytes and a base64 round
 * trip through UTF-8. It also checks as text that MainWindow.xaml binds only to properties TOTPObj
 * has.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using TOTPUtility;
using Xunit;

namespace TOTPUtility.Tests
{
    public class HelperTests
    {
        [Fact]
        public void ToChunkedDataSplitsIntoPiecesWithAShorterLastOne()
        {
            byte[] ten = Enumerable.Range(0, 10).Select(i => (byte)i).ToArray();

            // Ten bytes in chunks of 4 give 4, 4 and 2 bytes. Eight bytes give exactly two chunks,
            // so no empty chunk is added when the length divides evenly.
            byte[][] chunks = ten.toChunkedData(4);
            byte[][] even = ten.Take(8).ToArray().toChunkedData(4);

            Assert.Equal(new[] { new byte[] { 0, 1, 2, 3 }, new byte[] { 4, 5, 6, 7 }, new byte[] { 8, 9 } }, chunks);
            Assert.Equal(new[] { new byte[] { 0, 1, 2, 3 }, new byte[] { 4, 5, 6, 7 } }, even);
        }

        [Fact]
        public void ToBase32StringEncodesTheUtf16Bytes()
        {
            // "AB" is 41 00 42 00 in UTF-16.
            Assert.Equal("IEAEEAA=", TOTPSecretUtil.ToBase32String("AB"));
        }

        [Fact]
        public void Base64KeepsNonAsciiText()
        {
            string text = "Zürich ✓ 東京";

            string encoded = TOTPSecretUtil.Base64Encode(text);

            Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes(text)), encoded);
            Assert.Equal(text, TOTPSecretUtil.Base64Decode(encoded));
        }

        // WPF does not run here: this checks that each row's bindings name what TOTPObj offers.
        [Fact]
        public void MainWindowBindingsNamePublicPropertiesOfTOTPObj()
        {
            string xaml = File.ReadAllText(Path.Combine(SourceDir(), "..", "LorroRix", "src", "MainWindow.xaml"));
            // Only the plain form {Binding Name} matches \w+, so bindings with paths, converters
            // or other settings are not checked.
            var names = Regex.Matches(xaml, @"\{Binding (\w+)\}").Cast<Match>().Select(m => m.Groups[1].Value).ToList();

            Assert.NotEmpty(names);
            // GetProperty(string) finds public properties only, so a binding to a private or
            // misspelled member fails here.
            Assert.All(names, name => Assert.NotNull(typeof(TOTPObj).GetProperty(name)));
        }

        /// <summary>
        /// CallerFilePath fills in this source file's compile-time path, so the XAML is found next
        /// to the source tree rather than the build output.
        /// </summary>
        private static string SourceDir([CallerFilePath] string path = "")
        {
            return Path.GetDirectoryName(path);
        }
    }
}
