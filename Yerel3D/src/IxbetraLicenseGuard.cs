/*
 * Decides whether the program is licensed on this machine by combining a server check with a local
 * signed cache. ValidateLicense reads the linked e-mail and a hashed machine fingerprint, then
 * posts both to the license server. It accepts a "valid" answer only when the returned payload
 * verifies against the embedded RSA public key, and it then writes that answer to a vault file.
 * When the server cannot be reached or gives an unusable answer, CheckLocalVault re-verifies the
 * cached signature, fingerprint, e-mail and expiry instead. Both paths build their JSON with
 * hand-written string helpers rather than a JSON library.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Yerel3D
{
    /// <summary>
    /// Kriptografik olarak mühürlenmiş (RSA-2048 PKCS#1 v1.5 / SHA256) lisans doğrulama kalkanı.
    /// Sunucu tarafından dönen donanım parmakizi ve e-posta ile sunucu yanıtı dijital olarak imza edilir.
    /// Yerel 3B motoru imzayı, C# kodunun içerisine gömülü olan Genel Anahtar (Public Key) ile kriptografik olarak teyit eder.
    /// </summary>
    public static class IxbetraLicenseGuard
    {
        /// <summary>
        /// Sunucunun ana genel anahtarı (XML Format)
        /// </summary>
        private const string RSA_PUBLIC_KEY_XML = "<RSAKeyValue><Modulus>uNCfgACe9ODVvmVk8F1qVfEAjtSHdH/v4E7ykTBqNC/yHnFcVyupGRU4mAGRb0WvNr6doYPaEwkC5JLCTsv2nOj9vlYffItYadxkbcAS3Se0VrwxgdzRLAeIyoj9Sxp7y9BS16CXvDvIs1WPVHsJvAm4eqSzJyjKfAoUFgtY20BnpZrSppcDTBvnN5+SyVYpUH9zvL375b1SLieFbRxBtP87Sla+93khy8k2SXlSBSgeRnhpzltb8EwfQPqKulAdOGn92/3VjFjiHqequPyGmpxfDpBG7B4cqGbPiJ3oE4722esVzogSpYHEoZzY7qjuXPWWZ5i0rgTzQs5WhU2BRQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private const string SERVER_URL = "https://ixbetra3d.com";

        /// <summary>
        /// Creates the folder under local application data on first access, so callers that read or
        /// write the vault path never hit a missing directory.
        /// </summary>
        private static string VaultDirectory
        {
            get
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string dir = Path.Combine(localAppData, "Alfa3D");
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                return dir;
            }
        }

        private static string VaultFilePath => Path.Combine(VaultDirectory, "alfa_vault.dat");
        /// <summary>
        /// Unlike the vault path, this folder is not created here; GetLinkedEmail only checks
        /// whether the file exists.
        /// </summary>
        private static string AccountFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorneTia", "user_account.txt");

        /// <summary>
        /// Whole seconds since the Unix epoch in UTC, with the fraction truncated by the cast. This
        /// is the clock that the vault expiry and the saved_at field are compared in.
        /// </summary>
        public static long GetCurrentUnixTime()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>
        /// Returns the trimmed, lower-cased file content, or "" when the file is missing or
        /// unreadable. ValidateLicense treats "" as "not signed in".
        /// </summary>
        public static string GetLinkedEmail()
        {
            try
            {
                if (File.Exists(AccountFilePath))
                {
                    return File.ReadAllText(AccountFilePath).Trim().ToLowerInvariant();
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// ALFA-3D Hardware Fingerprint:
        /// Windows MachineGuid + MachineName + Kullanıcı adı tabanlı mühürlenmiş anonim donanım parmakizi.
        /// </summary>
        public static string GetHardwareFingerprint()
        {
            // If the registry key or value is absent, machineGuid stays "", so the fingerprint
            // still comes from machine and user name alone and stays stable on that machine.
            try
            {
                // Windows Registry MachineGuid (Evrensel Donanım Kimliği)
                string machineGuid = "";
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (key != null)
                    {
                        object val = key.GetValue("MachineGuid");
                        if (val != null)
                        {
                            machineGuid = val.ToString();
                        }
                    }
                }

                // Because the user name is part of the input, two Windows accounts on the same PC
                // get different fingerprints and need separate vault matches.
                string rawStr = Environment.MachineName + "|" + Environment.UserName + "|" + machineGuid;
                
                // SHA256 ile anonimleştirme
                using (SHA256 sha256 = SHA256.Create())
                {
                    // Hex of the full 32-byte hash is 64 characters; only the first 16 are kept,
                    // which equals the first 8 bytes, so results look like the prefix followed by
                    // 16 uppercase hex digits.
                    byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawStr));
                    string hex = BitConverter.ToString(bytes).Replace("-", "").ToUpperInvariant();
                    return "CTX-" + hex.Substring(0, 16);
                }
            }
            catch
            {
                // Any exception yields this fixed value, so every machine that fails here shares
                // one fingerprint.
                return "CTX-FALLBACK-HWID";
            }
        }

        /// <summary>
        /// Gömülü C# kodu içerisinde .NET 4.8 uyumluluk ile çalışan RSA-2048 SHA256 doğrulama motoru.
        /// Sunucu tarafından imzalanan paketi C# gömülü public key ile teyit eder.
        /// </summary>
        public static bool VerifyRsaSignature(string payload, string signatureBase64)
        {
            // Empty input is rejected before any crypto work; ValidateLicense can pass "" for a
            // missing payload, and that ends here as false.
            if (string.IsNullOrEmpty(payload) || string.IsNullOrEmpty(signatureBase64))
                return false;

            // A malformed key, bad Base64 or a signature of the wrong length throws inside this
            // block, and the catch turns that into false, so callers only ever see true or false.
            try
            {
                // Case sensitive URL-safe karakterlere karşı temizlik işlemleri:
                string cleanedSignature = signatureBase64.Trim()
                    .Replace("\\/", "/") // Bazı sunucu JSON encoder'larının escape etmesine karşı
                    .Replace(" ", "+"); // URL üzerinden boşluk dönüştürülmelerine karşı

                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    // The key XML has only modulus and exponent, so this provider can verify
                    // signatures but cannot sign.
                    rsa.FromXmlString(RSA_PUBLIC_KEY_XML);
                    byte[] dataBytes = Encoding.UTF8.GetBytes(payload);
                    byte[] sigBytes = Convert.FromBase64String(cleanedSignature);

                    using (SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider())
                    {
                        // VerifyData hashes dataBytes with SHA-256 and checks a PKCS#1 v1.5
                        // signature. The payload must therefore match the signed bytes exactly as
                        // UTF-8, whitespace included.
                        return rsa.VerifyData(dataBytes, sha, sigBytes);
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when the vault is missing, empty, for another fingerprint or e-mail,
        /// unsigned, or unreadable, and the caller then reports no license. An expired but
        /// otherwise matching vault returns a non-null invalid result, so the expiry message
        /// reaches the user.
        /// </summary>
        public static LicenseValidationResult CheckLocalVault(string hwid, string email)
        {
            try
            {
                if (!File.Exists(VaultFilePath))
                    return null;

                string json = File.ReadAllText(VaultFilePath, Encoding.UTF8);
                if (string.IsNullOrEmpty(json))
                    return null;

                // Keys are found by text search, and a missing key yields "", so an incomplete
                // vault fails the fingerprint or signature check below rather than throwing.
                string vaultHwid = ExtractJsonValue(json, "hwid");
                string vaultEmail = ExtractJsonValue(json, "email").ToLowerInvariant();
                string vaultPlan = ExtractJsonValue(json, "plan");
                string vaultPayload = ExtractJsonValue(json, "payload");
                string vaultSig = ExtractJsonValue(json, "rsa_sig");
                
                long vaultExpiresLong = 0;
                // If expires_at is missing or not numeric, TryParse leaves 0, which later means
                // "no expiry".
                long.TryParse(ExtractJsonValue(json, "expires_at"), out vaultExpiresLong);

                // 1. Kriptografik Donanım Teyidi
                if (vaultHwid != hwid)
                    return null;

                // An empty caller e-mail skips the e-mail match. ValidateLicense never passes one,
                // because it returns early on an empty e-mail.
                if (!string.IsNullOrEmpty(email) && vaultEmail != email)
                    return null;

                // 2. Kriptografik RSA Doğrulama Teyidi
                if (!VerifyRsaSignature(vaultPayload, vaultSig))
                    return null;

                // Only the stored payload is signature-checked; plan and expires_at are read from
                // their own fields of the same file.
                long now = GetCurrentUnixTime();
                // Expired only when strictly past: for expires_at of 1000, a now of 1000 is still
                // valid and a now of 1001 is expired.
                if (vaultExpiresLong != 0 && now > vaultExpiresLong)
                {
                    return new LicenseValidationResult 
                    { 
                        IsValid = false, 
                        Plan = vaultPlan, 
                        IsTrial = vaultPlan == "trial", 
                        MaxPieces = 0, 
                        Hwid = hwid, 
                        Email = email, 
                        ErrorMessage = "Lisans süreniz dolmuştur. Lütfen yenileyiniz." 
                    };
                }

                // Whole days rounded down, but never below 1 while unexpired. For example, 200000
                // seconds left gives 200000/86400 = 2, and 3600 seconds left gives 0, which
                // Math.Max raises to 1.
                int daysLeft = vaultExpiresLong == 0 ? 9999 : (int)Math.Max(1, (vaultExpiresLong - now) / 86400);

                return new LicenseValidationResult
                {
                    IsValid = true,
                    Plan = vaultPlan,
                    IsTrial = vaultPlan == "trial",
                    DaysLeft = daysLeft,
                    MaxPieces = vaultPlan == "trial" ? 5 : 999999,
                    Hwid = hwid,
                    Email = email,
                    IsOfflineCached = true
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the whole vault as one JSON object, replacing any earlier file. Any failure is
        /// swallowed, so an unwritable disk leaves the previous vault, or none, in place.
        /// </summary>
        public static void SaveLocalVault(string hwid, string email, string plan, long expires, string payload, string rsaSig)
        {
            try
            {
                // A SHA-256 hex digest of fingerprint, lower-cased e-mail, expiry and a fixed
                // suffix, joined with colons. It is stored in the "sig" field alongside the RSA
                // signature.
                string sigSecret = "";
                using (SHA256 sha256 = SHA256.Create())
                {
                    string combined = hwid + ":" + email.ToLowerInvariant() + ":" + expires + ":IXBETRA_SHIELD_2026";
                    byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(combined));
                    sigSecret = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
                }

                long now = GetCurrentUnixTime();

                // Doubled braces are literal braces in string.Format. expires_at and the
                // timestamps are written unquoted so ExtractJsonValue reads them through its
                // number branch, and index {6} is used twice, so saved_at and updated_at are
                // always equal.
                string json = string.Format(
                    "{{\"hwid\":\"{0}\",\"email\":\"{1}\",\"plan\":\"{2}\",\"expires_at\":{3},\"payload\":\"{4}\",\"rsa_sig\":\"{5}\",\"saved_at\":{6},\"updated_at\":{6},\"sig\":\"{7}\"}}",
                    EscapeJson(hwid),
                    EscapeJson(email.ToLowerInvariant()),
                    EscapeJson(plan),
                    expires,
                    EscapeJson(payload),
                    EscapeJson(rsaSig),
                    now,
                    sigSecret);

                File.WriteAllText(VaultFilePath, json, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Order of checks: empty e-mail fails at once, then the server answer decides, and only
        /// when that gives no decision does the local vault decide.
        /// </summary>
        public static LicenseValidationResult ValidateLicense(string emailOverride = null)
        {
            // An explicit override, even "", takes precedence over the stored e-mail; both are
            // normalised the same way as the vault's e-mail so the comparisons match.
            string currentEmail = (emailOverride ?? GetLinkedEmail()).Trim().ToLowerInvariant();
            string currentHwid = GetHardwareFingerprint();

            if (string.IsNullOrEmpty(currentEmail))
            {
                return new LicenseValidationResult 
                { 
                    IsValid = false, 
                    Plan = "none", 
                    IsTrial = false, 
                    MaxPieces = 0, 
                    Hwid = currentHwid, 
                    Email = "", 
                    ErrorMessage = "Lütfen ixbetra3d.com hesabınızla giriş yapınız." 
                };
            }

            // 1. Sunucu Yoklaması (HTTP Web isteği - Hızlı Timeout)
            try
            {
                // ServicePointManager settings are process-wide, so this protocol choice also
                // applies to other requests made later in the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(SERVER_URL + "/api/license/check");
                req.Method = "POST";
                req.ContentType = "application/json";
                // 4000 ms covers obtaining the request stream and the response. A timeout throws,
                // and the outer catch falls through to the offline vault.
                req.Timeout = 4000;
                req.UserAgent = "IXBETRA-3D-CORE/1.0";

                string postData = string.Format("{{\"hwid\":\"{0}\",\"email\":\"{1}\"}}", EscapeJson(currentHwid), EscapeJson(currentEmail));
                byte[] byteArray = Encoding.UTF8.GetBytes(postData);
                req.ContentLength = byteArray.Length;

                using (Stream dataStream = req.GetRequestStream())
                {
                    dataStream.Write(byteArray, 0, byteArray.Length);
                }

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        string json = sr.ReadToEnd();

                        // Checked before "valid", so an answer that carries a ban flag is treated
                        // as banned even if it also says valid. The vault is deleted so the
                        // offline path cannot restore access later.
                        bool isBanned = json.Contains("\"banned\":true") || json.Contains("\"is_banned\":1");
                        if (isBanned)
                        {
                            try
                            {
                                if (File.Exists(VaultFilePath)) File.Delete(VaultFilePath);
                            }
                            catch { }
                            return new LicenseValidationResult 
                            { 
                                IsValid = false, 
                                IsBanned = true, 
                                Plan = "banned", 
                                ErrorMessage = "Hesabınız askıya alınmıştır. Destek için ixbetra3d.com ile iletişime geçiniz." 
                            };
                        }
                        else if (json.Contains("\"valid\":true") || json.Contains("\"valid\": true"))
                        {
                            string plan = ExtractJsonValue(json, "plan");
                            // A valid answer without a plan is treated as a trial, which limits
                            // MaxPieces to 5.
                            if (string.IsNullOrEmpty(plan)) plan = "trial";

                            string payload = ExtractJsonValue(json, "payload");
                            string rsaSig = ExtractJsonValue(json, "rsa_signature");

                            long expires = 0;
                            // The pattern includes the closing quote and colon, so "expires" does
                            // not match an "expires_at" key; a missing value leaves 0, meaning no
                            // expiry.
                            long.TryParse(ExtractJsonValue(json, "expires"), out expires);
                            
                            int daysLeft = 3;
                            // TryParse writes 0 when it fails, so a missing days_left gives 0
                            // rather than the initial 3.
                            int.TryParse(ExtractJsonValue(json, "days_left"), out daysLeft);

                            string referralCode = ExtractJsonValue(json, "referral_code");
                            int referralCount = 0;
                            int.TryParse(ExtractJsonValue(json, "referral_count"), out referralCount);
                            int referralBonusDays = 0;
                            int.TryParse(ExtractJsonValue(json, "referral_bonus_days"), out referralBonusDays);
                            int referralMaxDays = 15;
                            int.TryParse(ExtractJsonValue(json, "referral_max_days"), out referralMaxDays);
                            // A missing or unparsable maximum becomes 0 through TryParse and is
                            // then reset here to 15, as are negative values. If the signature
                            // check that follows fails, no branch returns and control goes on to
                            // the vault check.
                            if (referralMaxDays <= 0) referralMaxDays = 15;

                            // Yalnızca geçerli RSA imzalı payload'lar kabul edilir
                            if (!string.IsNullOrEmpty(rsaSig) && VerifyRsaSignature(payload, rsaSig))
                            {
                                // Mühürlü ve onaylı yanıtı yerel vault'a kaydet
                                SaveLocalVault(currentHwid, currentEmail, plan, expires, payload, rsaSig);

                                return new LicenseValidationResult 
                                { 
                                    IsValid = true, 
                                    Plan = plan, 
                                    IsTrial = plan == "trial", 
                                    DaysLeft = daysLeft, 
                                    MaxPieces = plan == "trial" ? 5 : 999999, 
                                    Hwid = currentHwid, 
                                    Email = currentEmail, 
                                    IsOfflineCached = false,
                                    ReferralCode = referralCode,
                                    ReferralCount = referralCount,
                                    ReferralBonusDays = referralBonusDays,
                                    ReferralMaxDays = referralMaxDays
                                };
                            }
                        }
                        else if (json.Contains("\"valid\":false") || json.Contains("\"valid\": false"))
                        {
                            try
                            {
                                if (File.Exists(VaultFilePath)) File.Delete(VaultFilePath);
                            }
                            catch { }
                            // An unverified "valid": false still clears the vault and returns
                            // here. The server's error text is shown if present, otherwise the
                            // default message.
                            string serverErr = ExtractJsonValue(json, "error");
                            string show = string.IsNullOrEmpty(serverErr) ? "3 günlük deneme süreniz sona erdi veya aktif lisans bulunamadı." : serverErr;
                            return new LicenseValidationResult 
                            { 
                                IsValid = false, 
                                Plan = "none", 
                                IsTrial = false, 
                                DaysLeft = 0, 
                                MaxPieces = 0, 
                                Hwid = currentHwid, 
                                Email = currentEmail, 
                                ErrorMessage = show 
                            };
                        }
                    }
                }
            }
            catch
            {
                // Sunucu çevrimdışı — Mühürlü RSA önbelleğine düş
            }

            // 2. Çevrimdışı (Offline) Kriptografik RSA Vault Teyidi
            LicenseValidationResult cached = CheckLocalVault(currentHwid, currentEmail);
            // Reached after a network error, an answer with no recognised valid or banned marker,
            // or a valid answer whose signature did not verify.
            if (cached != null)
                return cached;

            return new LicenseValidationResult 
            { 
                IsValid = false, 
                Plan = "none", 
                IsTrial = false, 
                MaxPieces = 0, 
                Hwid = currentHwid, 
                Email = currentEmail, 
                ErrorMessage = "Geçerli bir lisans bulunamadı. Lütfen ixbetra3d.com üzerinden lisans edininiz." 
            };
        }

        /// <summary>
        /// Reverses what the server or EscapeJson may produce. The escaped-quote rule runs before
        /// the backslash rule, so a \" sequence becomes a plain quote rather than a backslash
        /// followed by a quote.
        /// </summary>
        private static string UnescapeJson(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\/", "/")
                    .Replace("\\\"", "\"")
                    .Replace("\\\\", "\\")
                    .Replace("\\n", "\n")
                    .Replace("\\r", "\r")
                    .Replace("\\t", "\t");
        }

        /// <summary>
        /// Flat text search, not a parser: it takes the first occurrence of "key": anywhere,
        /// case-insensitively, including inside nested objects. It needs no space between the
        /// closing quote and the colon, and returns "" when the key is absent or the lookup throws.
        /// </summary>
        private static string ExtractJsonValue(string json, string key)
        {
            try
            {
                string pattern = "\"" + key + "\":";
                int start = json.IndexOf(pattern, StringComparison.OrdinalIgnoreCase);
                if (start == -1)
                {
                    return "";
                }
                start += pattern.Length;

                // Skips spaces or tabs after the colon, so "days_left": 12, yields "12" just like
                // "days_left":12,.
                while (start < json.Length && (json[start] == ' ' || json[start] == '\t'))
                {
                    start++;
                }

                if (start >= json.Length)
                {
                    return "";
                }

                // A string value ends at the next double quote after the opening one; for
                // "plan":"pro" the substring between the quotes is "pro".
                if (json[start] == '"')
                {
                    start++;
                    int endQuote = json.IndexOf('"', start);
                    if (endQuote != -1)
                    {
                        return UnescapeJson(json.Substring(start, endQuote - start));
                    }
                }
                else
                {
                    // A bare value ends at the first comma, closing brace, space or line break,
                    // which covers numbers and true/false. If none follows, the rest of the text
                    // is taken.
                    int end = json.IndexOfAny(new char[] { ',', '}', ' ', '\r', '\n' }, start);
                    if (end != -1)
                    {
                        return UnescapeJson(json.Substring(start, end - start).Trim());
                    }
                    return UnescapeJson(json.Substring(start).Trim());
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// The backslash is doubled before quotes are escaped, so the backslashes added for quotes
        /// are not doubled again: a"b becomes a\"b. Other control characters pass through
        /// unchanged.
        /// </summary>
        private static string EscapeJson(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
