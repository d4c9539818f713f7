/*
 * Keeps three small licensing files in a per-user local application-data folder. Each is encrypted
 * with Windows DPAPI in current-user scope plus a fixed entropy, so they decrypt only under the
 * same Windows user profile. One file holds the serialized signed envelope, one a last-verified
 * time, and one a heartbeat time that CheckClockRollback compares with the clock. Saving an
 * entitlement also refreshes the heartbeat. Reads turn any error into null or MinValue, and writes
 * fail silently.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace SEOTool.Services.Licensing
{
    /// <summary>
    /// Handles encrypted DPAPI disk persistence of the signed entitlement.
    /// Protects against clock rollback and file tampering.
    /// </summary>
    public static class LicenseStorageService
    {
        /// <summary>
        /// Passed as extra entropy to every Protect and Unprotect call. Changing it makes all
        /// previously written files undecryptable, and the loaders then treat them as absent.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BraveVex.Licensing.Entitlement.Entropy.2026");

        /// <summary>
        /// Creates the folder on each access when it is missing, so every path property below
        /// guarantees the directory exists before a write.
        /// </summary>
        private static string StorageDirectory
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraveVex", "licensing");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return dir;
            }
        }

        private static string EntitlementPath => Path.Combine(StorageDirectory, "entitlement.dat");
        private static string HeartbeatPath => Path.Combine(StorageDirectory, "hb.dat");
        private static string LastVerifiedPath => Path.Combine(StorageDirectory, "last_verified.dat");

        // ─── Trusted Time Anchor ─────────────────────────────────────────
        public static DateTime GetLastVerifiedUtc()
        {
            try
            {
                // A missing file, failed decryption and unparsable text all end in MinValue, so
                // callers cannot tell "never verified" from "unreadable".
                if (!File.Exists(LastVerifiedPath)) return DateTime.MinValue;
                byte[] encrypted = File.ReadAllBytes(LastVerifiedPath);
                byte[] plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                string json = Encoding.UTF8.GetString(plain);
                // Parses the round-trip "o" text written by UpdateLastVerifiedUtc;
                // AdjustToUniversal returns it as a UTC DateTime.
                if (DateTime.TryParse(json, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime t)) return t;
            }
            catch { }
            return DateTime.MinValue;
        }

        public static void UpdateLastVerifiedUtc(DateTime utcTime)
        {
            try
            {
                // The "o" format keeps kind and offset, so the reader converts back exactly. No
                // conversion happens here, so callers are expected to pass a UTC time.
                byte[] plain = Encoding.UTF8.GetBytes(utcTime.ToString("o"));
                byte[] encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(LastVerifiedPath, encrypted);
            }
            catch { }
        }

        // ─── Signed Entitlement Persistence ──────────────────────────────
        public static void SaveEntitlement(SignedEntitlementEnvelope envelope)
        {
            try
            {
                string json = JsonSerializer.Serialize(envelope);
                byte[] plain = Encoding.UTF8.GetBytes(json);
                byte[] encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(EntitlementPath, encrypted);
                // Makes a fresh save the reference point for the next rollback check; any failure
                // here is swallowed inside the helper.
                UpdateHeartbeatTimestamp(DateTime.UtcNow);
            }
            catch (Exception) { }
        }

        public static SignedEntitlementEnvelope LoadEntitlement()
        {
            try
            {
                // Returns null for a missing file, for undecryptable bytes (another user, other
                // entropy or altered content) and for malformed JSON; callers cannot tell these
                // apart.
                if (!File.Exists(EntitlementPath)) return null;
                byte[] encrypted = File.ReadAllBytes(EntitlementPath);
                byte[] plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                string json = Encoding.UTF8.GetString(plain);
                return JsonSerializer.Deserialize<SignedEntitlementEnvelope>(json);
            }
            catch (Exception) { return null; }
        }

        public static void ClearEntitlement()
        {
            try
            {
                // Removes only the entitlement; the heartbeat and last-verified files stay, so
                // rollback detection continues after a sign-out.
                if (File.Exists(EntitlementPath)) File.Delete(EntitlementPath);
            }
            catch { }
        }

        // ─── Anti-Rollback & Heartbeat ───────────────────────────────────
        public static bool CheckClockRollback()
        {
            // Returns true only when a readable heartbeat exists and the clock is more than five
            // minutes behind it. In every other case the heartbeat is rewritten to now and the
            // method returns false.
            try
            {
                // First run: seeds the heartbeat and reports no rollback.
                if (!File.Exists(HeartbeatPath))
                {
                    UpdateHeartbeatTimestamp(DateTime.UtcNow);
                    return false;
                }
                byte[] encrypted = File.ReadAllBytes(HeartbeatPath);
                byte[] plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                string json = Encoding.UTF8.GetString(plain);
                if (DateTime.TryParse(json, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime lastHb))
                {
                    DateTime now = DateTime.UtcNow;
                    // The five-minute tolerance absorbs small clock corrections. Example:
                    // heartbeat 12:00 and now 11:56 → not before 11:55, so the result is false and
                    // the heartbeat moves back to 11:56. Now 11:54 → true, and the heartbeat stays
                    // at 12:00, so the next check repeats the result until the clock catches up.
                    if (now < lastHb.AddMinutes(-5)) return true;
                    UpdateHeartbeatTimestamp(now);
                    return false;
                }
            }
            catch { }
            // Reached when the heartbeat cannot be decrypted or parsed; it is reset to now rather
            // than reported as a rollback.
            UpdateHeartbeatTimestamp(DateTime.UtcNow);
            return false;
        }

        private static void UpdateHeartbeatTimestamp(DateTime utcTime)
        {
            try
            {
                byte[] plain = Encoding.UTF8.GetBytes(utcTime.ToString("o"));
                byte[] encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(HeartbeatPath, encrypted);
            }
            catch { }
        }
    }
}
