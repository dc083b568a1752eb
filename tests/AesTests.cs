/*
 * Checks COLib's AES Base64 round trip and the message strings it returns for an empty IV, a null
 * password and an empty salt.
 */
using SOLRIRO;
using Xunit;

namespace Tests
{
    public class AesTests
    {
        [Fact]
        public void EncodeThenDecodeGivesTheTextBack()
        {
            var lib = new COLib();
            // The IV text has 16 ASCII characters, which is 16 bytes in UTF-8, the block size of
            // AES.
            string enc = lib.AESBase64Encode("secret text", "iv16bytes_abcdef", "pass", "saltsalt", 1000);
            Assert.NotEqual("secret text", enc);
            Assert.Equal("secret text", lib.AESBase64Decode(enc, "iv16bytes_abcdef", "pass", "saltsalt", 1000));
            // A different password derives a different key, so the same text and IV must give
            // different ciphertext.
            Assert.NotEqual(enc, lib.AESBase64Encode("secret text", "iv16bytes_abcdef", "other", "saltsalt", 1000));
        }

        [Fact]
        public void EmptyIvPasswordOrSaltGivesItsMessage()
        {
            var lib = new COLib();
            // Bad input comes back as a message string in place of the result, not as an
            // exception.
            Assert.Equal("Invalid IV", lib.AESBase64Encode("s", "", "p", "saltsalt", 10));
            Assert.Equal("Invalid password", lib.AESBase64Decode("s", "iv16bytes_abcdef", null, "saltsalt", 10));
            Assert.Equal("Invalid salt", lib.AESBase64Encode("s", "iv16bytes_abcdef", "p", "", 10));
        }
    }
}
