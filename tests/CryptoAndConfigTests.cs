/*
 * Checks that CryptoService round-trips text under a key derived from a password and rejects
 * another password's key, and that ConfigService and PropertyFileReader read settings with
 * fallbacks.
 */
using System.Security.Cryptography;
using synchronizer.Services;
using synchronizer.Utils;
using Xunit;

namespace synchronizer.Tests
{
    public class CryptoAndConfigTests
    {
        [Fact]
        public void DecodeReversesEncodeAndAnotherPasswordFails()
        {
            var crypto = new CryptoService();
            var key = crypto.GenerateKey("shared secret");

            var encoded = crypto.Encode(key, "{\"issues\":[\"TJ-1\"]}");

            // Each Encode call draws a new IV.
            Assert.NotEqual(encoded.Iv, crypto.Encode(key, "{\"issues\":[\"TJ-1\"]}").Iv);
            Assert.Equal("{\"issues\":[\"TJ-1\"]}", crypto.Decode(key, encoded));
            Assert.ThrowsAny<CryptographicException>(() => crypto.Decode(crypto.GenerateKey("other"), encoded));
        }

        [Fact]
        public void ConfigServiceReadsAppSettingsAndFallsBackToTheDefault()
        {
            var config = new ConfigService();

            Assert.Equal(50, config.get("logSize", 100));
            Assert.Equal(7, config.get("noSuchKey", 7));
            Assert.Equal("fallback", config.get("noSuchKey", "fallback"));

            var file = System.IO.Path.GetTempFileName();
            // Blank lines do not break reading, a repeated key keeps its last value ("a" reads
            // "2"), and only the first '=' splits, so "b" reads "x=y".
            System.IO.File.WriteAllLines(file, new[] { "a=1", "", "b=x=y", "", "a=2" });
            Assert.Equal("2", new PropertyFileReader(file).get("a"));
            Assert.Equal("x=y", new PropertyFileReader(file).get("b"));
        }
    }
}
