/*
 * Tests the registry preferences of Utils in the current user's hive. A module and name value is
 * set, read back, and removed by writing null. A module that was never written reads as null, and
 * an empty or null module or name throws. DentalCAD values under a fixed key are read plainly, or
 * decrypted with DPAPI for the current user with a fallback value.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace DaldeLia.Tests
{
    public class RegistryPreferenceTests
    {
        private const string DentalCadKey = @"Software\DentalCAD\Tellevex";

        [Fact]
        public void UserPreferenceIsSetReadAndDeleted()
        {
            Utils.SetUserPreference("DaldeLiaTests", "server", "mirror.test");
            Assert.Equal("mirror.test", Utils.GetUserPreference("DaldeLiaTests", "server"));

            Utils.SetUserPreference("DaldeLiaTests", "server", null);
            Assert.Null(Utils.GetUserPreference("DaldeLiaTests", "server"));
            // A random module name ensures the module was never written, so the read must give
            // null and not throw.
            Assert.Null(Utils.GetUserPreference("NoSuchModule" + Guid.NewGuid().ToString("N"), "server"));
        }

        [Fact]
        public void EmptyModuleOrNameThrows()
        {
            Assert.Throws<ArgumentNullException>(() => Utils.GetUserPreference("", "server"));
            Assert.Throws<ArgumentNullException>(() => Utils.GetUserPreference("DaldeLiaTests", ""));
            Assert.Throws<ArgumentNullException>(() => Utils.SetUserPreference("", "server", "x"));
            Assert.Throws<ArgumentNullException>(() => Utils.SetUserPreference("DaldeLiaTests", null, "x"));
        }

        [Fact]
        public void DentalCadPreferencesAreReadAndDecryptedWithTheirFallback()
        {
            // The key is removed first (false: no error when it is missing), so with neither value
            // present the result is null and not the fallback.
            Registry.CurrentUser.DeleteSubKeyTree(DentalCadKey, false);
            Assert.Null(Utils.GetEncryptedDentalCadPreferenceOrFallback("secret", "plain"));

            using (var key = Registry.CurrentUser.CreateSubKey(DentalCadKey))
            {
                key.SetValue("plain", "fallback");
                // Protected for the current user with these entropy bytes; the code under test
                // must use the same entropy to get "pass" back.
                key.SetValue("secret", ProtectedData.Protect(Encoding.UTF8.GetBytes("pass"), Encoding.UTF8.GetBytes("welnodor-credentials"), DataProtectionScope.CurrentUser));
                key.SetValue("text", "not bytes");
                key.SetValue("broken", new byte[] { 1, 2, 3 });
            }

            Assert.Equal("fallback", Utils.GetDentalCadPreference("plain"));
            Assert.Equal("pass", Utils.GetEncryptedDentalCadPreferenceOrFallback("secret", "plain"));
            // "text" holds a string, not bytes, and "broken" holds bytes that cannot be decrypted;
            // both cases fall back to the "plain" value.
            Assert.Equal("fallback", Utils.GetEncryptedDentalCadPreferenceOrFallback("text", "plain"));
            Assert.Equal("fallback", Utils.GetEncryptedDentalCadPreferenceOrFallback("broken", "plain"));
        }
    }
}
