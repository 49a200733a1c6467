/*
 * Loads, saves and clears the sync user's name, password and environment in per-user application
 * settings. On Windows and Mac the password is kept as base64 ciphertext from ProtectedData, with
 * random entropy that is drawn anew on each save and stored beside it; elsewhere the password is
 * stored as given. GetCredentials wraps the settings read and, when the settings file itself is
 * corrupt, deletes that file and tries once more, so its callers get empty credentials rather than
 * an exception. Failures while reading or saving are logged and swallowed; clearing lets
 * exceptions through.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using AldeFen.Common.Devices.Usb;

using inReach.Sync.Settings;

using log4net;

namespace inReach.Sync.Core
{
    /// <summary>
    /// Storage of user credentials
    /// </summary>
    [Serializable]
    public class Credentials
    {
        protected static readonly ILog _log = LogManager.GetLogger(typeof(Credentials));

        /// <summary>
        /// Username 
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Password
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Enviroment
        /// </summary>
        public string Environment { get; set; }

        /// <summary>
        /// True only when both name and password are null or empty; a name with no password does
        /// not count as empty here, though loading from settings returns empty credentials for that
        /// case.
        /// </summary>
        public bool AreEmpty => string.IsNullOrEmpty(Username) && string.IsNullOrEmpty(Password);

        /// <summary>
        /// Returns empty credentials when the name or password is missing, when decryption fails,
        /// or when reading fails; a corrupt settings file throws its ConfigurationException for
        /// GetCredentials to recover from. On Windows and Mac the password is decrypted with the
        /// stored entropy.
        /// </summary>
        public static Credentials GetCredentialsFromSettings(Platform platform)
        {
            //Try and load Credentials
            try
            {
                var result = new Credentials();
                // Both the name and the stored password must be present; if either is blank, the
                // empty object goes back before the platform branch or the entropy is touched.
                if (string.IsNullOrEmpty(SyncDeskSettings.Default.UserName) || string.IsNullOrEmpty(SyncDeskSettings.Default.UserPassword))
                {
                    return result;
                }

                // Only these two platforms store ciphertext, so only they decrypt; on every other
                // platform the stored value is the password itself.
                if (platform == Platform.WINDOWS || platform == Platform.OSX)
                {
                    try
                    {
                        // Name and environment are assigned after decryption, so a failed
                        // decryption (bad base64, wrong entropy, or data protected for another
                        // user) leaves all three fields null, and the check below turns the result
                        // into empty credentials.
                        result.Password = decryptPassword(SyncDeskSettings.Default.UserPassword, SyncDeskSettings.Default.Entropy);
                        result.Username = SyncDeskSettings.Default.UserName;
                        result.Environment = SyncDeskSettings.Default.Environment;
                    }
                    catch (Exception e)
                    {
                        _log.Error(e);
                    }
                }
                else
                {
                    result.Password = SyncDeskSettings.Default.UserPassword;
                    result.Username = SyncDeskSettings.Default.UserName;
                    result.Environment = SyncDeskSettings.Default.Environment;
                }

                // Worked case: on Windows a stored password that fails to unprotect leaves
                // Username null here, so the caller gets a fresh empty object and AreEmpty is
                // true.
                if (string.IsNullOrEmpty(result.Username))
                {
                    return new Credentials();
                }

                return result;
            }
            catch (ConfigurationException)
            {
                // Rethrown before the general handler below can swallow it, so GetCredentials
                // receives the exception with its Filename and can delete the bad file.
                throw;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return new Credentials();
            }
        }

        /// <summary>
        /// Writes the given values into settings and saves them; any exception is logged and not
        /// rethrown, so the caller is not told when saving fails.
        /// </summary>
        public static void StoreCredentials(Credentials creds, Platform platform)
        {
            try
            {
                // Only the Windows and Mac branch fills this; on other platforms the stored
                // Entropy setting is left as it was.
                string entropy = "";
                if (platform == Platform.WINDOWS || platform == Platform.OSX)
                {
                    SyncDeskSettings.Default.UserName = creds.Username;
                    // Each save draws new entropy, so the ciphertext and the Entropy setting must
                    // be written together; decrypting one save's password with another save's
                    // entropy fails.
                    SyncDeskSettings.Default.UserPassword = encryptPassword(creds.Password, out entropy);
                    SyncDeskSettings.Default.Entropy = entropy;
                    SyncDeskSettings.Default.Environment = creds.Environment;
                }
                else
                {
                    SyncDeskSettings.Default.UserName = creds.Username;
                    SyncDeskSettings.Default.UserPassword = creds.Password;
                    SyncDeskSettings.Default.Environment = creds.Environment;
                }

                // SupportsSave is the constant true, so the settings are persisted; without Save
                // the values would exist only in the in-memory settings object.
                if (Credentials.SupportsSave)
                {
                    SyncDeskSettings.Default.Save();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        /// <summary>
        /// Returns the protected password and, through the out parameter, the entropy, both as
        /// base64 so they fit the string settings. Example: 20 entropy bytes encode to a
        /// 28-character base64 string.
        /// </summary>
        private static string encryptPassword(string pass, out string entropyBase64)
        {
            var plaintext = Encoding.UTF8.GetBytes(pass);
            var entropy = new byte[20];

            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(entropy);
            }

            // CurrentUser scope ties the ciphertext to the signed-in user account, so another
            // account cannot unprotect it, even with the same entropy.
            var ciphertext = ProtectedData.Protect(plaintext, entropy,
              DataProtectionScope.CurrentUser);

            entropyBase64 = Convert.ToBase64String(entropy);
            return Convert.ToBase64String(ciphertext);
        }


        /// <summary>
        /// Reverses encryptPassword: both strings are base64-decoded, unprotected with the same
        /// entropy and scope, and read back as UTF-8. Bad base64 throws FormatException and a
        /// mismatch throws CryptographicException; both are left to the caller's handler.
        /// </summary>
        private static string decryptPassword(string base64Cipher, string entropyBase64)
        {

            var plaintext = ProtectedData.Unprotect(Convert.FromBase64String(base64Cipher),
              Convert.FromBase64String(entropyBase64),
              DataProtectionScope.CurrentUser);

            return Encoding.UTF8.GetString(plaintext);
        }

        /// <summary>
        /// Blanks name, password and environment and saves at once; unlike StoreCredentials,
        /// exceptions from Save are not caught here.
        /// </summary>
        public static void ClearStoredCredentials()
        {
            SyncDeskSettings.Default.UserName = null;
            SyncDeskSettings.Default.UserPassword = null;
            SyncDeskSettings.Default.Environment = null;
            SyncDeskSettings.Default.Save();
        }

        public static bool SupportsSave => true;

        /// <summary>
        /// With allowRetry true, a ConfigurationException causes the file it names to be deleted
        /// and the load to run once more with allowRetry false. A second ConfigurationException
        /// then ends at the empty object created on the first line, so there is no loop.
        /// </summary>
        public static Credentials GetCredentials(bool allowRetry, Platform platform)
        {
            Credentials result = new Credentials();

            try
            {
                result = GetCredentialsFromSettings(platform);
            }
            catch (ConfigurationException ex)
            {
                if (allowRetry)
                {
                    // If the exception carries no file name, or the file is missing or cannot be
                    // deleted, the failure is logged and the empty result is returned.
                    if (!tryDeleteFile(ex.Filename))
                    {
                        _log.Error($"Failed to delete configuration file: {ex.Filename}");
                    }
                    else
                    {
                        return GetCredentials(false, platform);
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Returns true only when the file existed and File.Delete completed; a blank name or a
        /// missing file returns false with a logged reason.
        /// </summary>
        private static bool tryDeleteFile(string filename)
        {
            string message = string.Empty;
            bool success = true;

            if (string.IsNullOrWhiteSpace(filename))
            {
                message = "Cannot delete file because target file and path are null or whitespace";
                success = false;
            }
            else if (!File.Exists(filename))
            {
                message = $"Can not delete file \"{filename}\" because it does not exist";
                success = false;
            }
            else
            {
                try
                {
                    File.Delete(filename);
                }
                catch (Exception ex)
                {
                    _log.Error($"Failed to delete file\"{filename}\"", ex);
                    success = false;
                }
            }

            // The delete-exception branch has already logged with the exception and left message
            // empty, so this logs only the two precondition failures.
            if (!success && !string.IsNullOrWhiteSpace(message))
            {
                _log.Error(message);
            }

            return success;
        }

    }
}
