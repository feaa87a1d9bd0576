/*
 * Tests IxbetraLicenseGuard's local checks. An empty email is refused with the Turkish sign-in
 * message. The linked email is read trimmed and lower-cased from user_account.txt under
 * LocalApplicationData. A saved vault is refused when its signature does not verify or it was
 * saved for other hardware.
 */
using System;
using System.IO;
using Xunit;

namespace Yerel3D.Tests
{
    public class LicenseGuardTests
    {
        public LicenseGuardTests() { _ = TestHome.Root; }

        [Fact]
        public void EmptyEmailIsNotValidAndAsksToSignIn()
        {
            var res = IxbetraLicenseGuard.ValidateLicense("");
            Assert.False(res.IsValid);
            Assert.Equal("Lütfen ixbetra3d.com hesabınızla giriş yapınız.", res.ErrorMessage);
        }

        [Fact]
        public void LinkedEmailIsReadFromTheFileThePanelWrites()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorneTia");
            // The folder must lie under TestHome.Root, so the account file is written inside the
            // tests' own home.
            Assert.StartsWith(TestHome.Root, dir);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "user_account.txt"), "  User@Example.COM \n");
            Assert.Equal("user@example.com", IxbetraLicenseGuard.GetLinkedEmail());
        }

        [Fact]
        public void VaultWithBadSignatureOrOtherHardwareIsRefused()
        {
            string hwid = IxbetraLicenseGuard.GetHardwareFingerprint();
            long expires = IxbetraLicenseGuard.GetCurrentUnixTime() + 86400;
            IxbetraLicenseGuard.SaveLocalVault(hwid, "a@b.com", "monthly", expires, "payload", Convert.ToBase64String(new byte[256]));
            Assert.Null(IxbetraLicenseGuard.CheckLocalVault(hwid, "a@b.com"));

            // The email matches and the expiry is still a day ahead, but the vault was saved for
            // other hardware, so checking with this machine's fingerprint still gives null.
            IxbetraLicenseGuard.SaveLocalVault("CTX-OTHER", "a@b.com", "monthly", expires, "payload", Convert.ToBase64String(new byte[256]));
            Assert.Null(IxbetraLicenseGuard.CheckLocalVault(hwid, "a@b.com"));
        }
    }
}
