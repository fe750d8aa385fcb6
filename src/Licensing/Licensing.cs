/*
 * Decides whether a license key may run on this machine by activating it online against a
 * hardware-derived machine ID, and keeps a local record of each successful activation. ValidateKey
 * tries the online activation first and, when that throws, falls back to the cached record. The
 * cache is honoured only for the same normalized key and machine ID, and only within
 * CacheMaxAgeDays of the last successful save. Each outcome becomes a LicenseResult whose Status
 * says whether the caller may proceed.
 */
using System;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using SKM.V3;
using SKM.V3.Methods;
using SKM.V3.Models;

namespace Licensing {
    /// <summary>
    /// Builds a short, stable fingerprint from processor, baseboard and disk identifiers, computed
    /// once per process.
    /// </summary>
    internal static class MachineIdentity {
        private static string cachedMachineId;

        /// <summary>
        /// The first call pays for three WMI queries; later calls return the stored string.
        /// </summary>
        public static string ComputeMachineId() {
            if (cachedMachineId != null) {
                return cachedMachineId;
            }
            // A property that cannot be read yields "UNKNOWN" instead of failing, so an ID is
            // still produced, though machines missing the same values hash alike.
            string[] parts = new string[] { QueryWmiValue("Win32_Processor", "ProcessorId"), QueryWmiValue("Win32_BaseBoard", "SerialNumber"), QueryWmiValue("Win32_DiskDrive", "SerialNumber") };
            string input = string.Join("|", parts);
            // The SHA-256 digest becomes 64 hex characters, and only the first 16 are kept as the
            // ID.
            cachedMachineId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input))).Substring(0, 16);
            return cachedMachineId;
        }

        /// <summary>
        /// Returns the first non-empty, trimmed value among all matching WMI instances. For
        /// multiple disks this is whichever the query returns first.
        /// </summary>
        private static string QueryWmiValue(string className, string propertyName) {
            try {
                using ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("SELECT " + propertyName + " FROM " + className);
                foreach (ManagementBaseObject managementObject in managementObjectSearcher.Get()) {
                    // Either null-conditional step turns a missing property into null, which the
                    // emptiness check skips.
                    string text = managementObject[propertyName]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(text)) {
                        return text;
                    }
                }
            } catch {
            }
            return "UNKNOWN";
        }
    }

    internal enum LicenseStatus {
        Invalid,
        Valid,
        Cached,
        Expired,
        Revoked,
        NoNetwork
    }

    /// <summary>
    /// Immutable once initialized. Results built by Failure keep the default ExpiryDate and a
    /// DaysLeft of 0.
    /// </summary>
    internal class LicenseResult {
        private readonly LicenseStatus status;
        private readonly string message = "";
        private readonly DateTime expiryDate;
        private readonly int daysLeft;

        public LicenseStatus Status {
            get {
                return status;
            }
            init {
                status = value;
            }
        }

        public string Message {
            get {
                return message;
            }
            init {
                message = value;
            }
        }

        public DateTime ExpiryDate {
            get {
                return expiryDate;
            }
            init {
                expiryDate = value;
            }
        }

        public int DaysLeft {
            get {
                return daysLeft;
            }
            init {
                daysLeft = value;
            }
        }

        /// <summary>
        /// Only Valid and Cached allow use; Invalid, Expired, Revoked and NoNetwork do not.
        /// </summary>
        public bool IsValid => Status == LicenseStatus.Valid || Status == LicenseStatus.Cached;
    }

    internal static class LicenseService {
        private const string AccessToken = "YOUR_CRYPTOLENS_ACCESS_TOKEN";
        private const int CryptolensProductId = 0;
        /// <summary>
        /// Counted from the time the cache was last written, not from the license expiry.
        /// </summary>
        private const int CacheMaxAgeDays = 7;
        private static readonly string CacheFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SollaRex", "lc.dat");

        /// <summary>
        /// A blank key is rejected before any network call. Otherwise the online result is returned
        /// as is, including Invalid, Expired or Revoked, and the cache is consulted only when an
        /// exception escapes.
        /// </summary>
        public static LicenseResult ValidateKey(string licenseKey) {
            if (string.IsNullOrWhiteSpace(licenseKey)) {
                return Failure(LicenseStatus.Invalid, "Please enter your License Key in the settings panel  |  Machine ID: " + MachineIdentity.ComputeMachineId());
            }
            try {
                // Keys are trimmed and upper-cased here, in SaveCache and in ReadCachedExpiry, so
                // the cached key matches regardless of how it was typed.
                LicenseResult result = ActivateOnline(licenseKey.Trim().ToUpper());
                if (result.IsValid) {
                    // Refreshing the cache on every valid activation restarts the seven-day
                    // offline window.
                    SaveCache(licenseKey, result.ExpiryDate);
                }
                return result;
            } catch (Exception ex) {
                LogError(ex.ToString());
                // This also catches the exception ActivateOnline throws for unrecognized server
                // errors, so those fall back to the cache too.
                return ValidateFromCache(licenseKey);
            }
        }

        private static LicenseResult ActivateOnline(string licenseKey) {
            KeyInfoResult activation = Key.Activate(AccessToken, new ActivateModel {
                ProductId = CryptolensProductId,
                Key = licenseKey,
                Sign = true,
                MachineCode = MachineIdentity.ComputeMachineId(),
                Metadata = true
            });
            // Error text is matched in order, so a message containing both phrases is treated as
            // Invalid, not Revoked.
            if (activation == null || activation.Result == ResultType.Error) {
                string text = activation?.Message ?? "unknown error";
                if (text.Contains("could not be found", StringComparison.OrdinalIgnoreCase)) {
                    return Failure(LicenseStatus.Invalid, "Invalid license key - please check your entry");
                }
                if (text.Contains("machine", StringComparison.OrdinalIgnoreCase)) {
                    return Failure(LicenseStatus.Revoked, "Maximum devices exceeded  |  Machine ID: " + MachineIdentity.ComputeMachineId());
                }
                // Throwing instead of returning lets ValidateKey fall back to the cached record.
                throw new Exception(text);
            }
            LicenseKey key = activation.LicenseKey;
            if (key.Expires < DateTime.UtcNow) {
                string expiredOn = key.Expires.ToString("yyyy-MM-dd");
                return Failure(LicenseStatus.Expired, "License expired: " + expiredOn + " - please renew");
            }
            // Truncates toward zero, so 2.9 remaining days is shown as 2.
            int daysLeft = (int)(key.Expires - DateTime.UtcNow).TotalDays;
            string expiresOn = key.Expires.ToString("yyyy-MM-dd");
            return new LicenseResult {
                Status = LicenseStatus.Valid,
                Message = $"✅ License valid  Expires: {expiresOn}  {daysLeft} day(s) remaining",
                ExpiryDate = key.Expires,
                DaysLeft = daysLeft
            };
        }

        /// <summary>
        /// A missing or unusable cache is reported as NoNetwork. A cached expiry already past gives
        /// Expired; otherwise the result is Cached.
        /// </summary>
        private static LicenseResult ValidateFromCache(string licenseKey) {
            DateTime? dateTime = ReadCachedExpiry(licenseKey);
            if (!dateTime.HasValue) {
                return Failure(LicenseStatus.NoNetwork, "Unable to reach server and no local cache found - connect online and retry");
            }
            if (dateTime.Value < DateTime.UtcNow) {
                string expiredOn = dateTime.Value.ToString("yyyy-MM-dd");
                return Failure(LicenseStatus.Expired, "License expired: " + expiredOn + " - please renew");
            }
            int daysLeft = (int)(dateTime.Value - DateTime.UtcNow).TotalDays;
            string expiresOn = dateTime.Value.ToString("yyyy-MM-dd");
            return new LicenseResult {
                Status = LicenseStatus.Cached,
                Message = $"⚠\uFE0F Offline cache mode  Expires: {expiresOn}  {daysLeft} day(s) remaining",
                ExpiryDate = dateTime.Value,
                DaysLeft = daysLeft
            };
        }

        private static void SaveCache(string licenseKey, DateTime expiry) {
            try {
                string directoryName = Path.GetDirectoryName(CacheFilePath);
                if (!string.IsNullOrEmpty(directoryName)) {
                    Directory.CreateDirectory(directoryName);
                }
                // Four pipe-separated fields: key, expiry and save time in round-trip "O" format,
                // and the machine ID.
                string text = $"{licenseKey.Trim().ToUpper()}|{expiry:O}|{DateTime.UtcNow:O}|{MachineIdentity.ComputeMachineId()}";
                // Base64 only makes the text less readable in the file; it is reversible without a
                // key.
                string contents = Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
                File.WriteAllText(CacheFilePath, contents);
            } catch {
            }
        }

        /// <summary>
        /// Each check that fails returns null instead of throwing. These include a malformed file,
        /// another key or machine, an unparsable timestamp and a save older than seven days.
        /// </summary>
        private static DateTime? ReadCachedExpiry(string licenseKey) {
            try {
                if (!File.Exists(CacheFilePath)) {
                    return null;
                }
                string[] fields = Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(CacheFilePath))).Split('|');
                if (fields.Length < 4) {
                    return null;
                }
                // The stored key was already normalized when saved, so only the incoming key needs
                // trimming and upper-casing.
                if (fields[0] != licenseKey.Trim().ToUpper()) {
                    return null;
                }
                if (fields[3] != MachineIdentity.ComputeMachineId()) {
                    return null;
                }
                if (!DateTime.TryParse(fields[2], null, System.Globalization.DateTimeStyles.RoundtripKind, out var cachedAt)) {
                    return null;
                }
                // Example: a file saved eight days ago gives 8 > 7, so it is ignored even if the
                // license itself has months left.
                if ((DateTime.UtcNow - cachedAt).TotalDays > CacheMaxAgeDays) {
                    return null;
                }
                if (!DateTime.TryParse(fields[1], null, System.Globalization.DateTimeStyles.RoundtripKind, out var expiry)) {
                    return null;
                }
                return expiry;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Prefixes the message with a cross mark and leaves expiry data at defaults.
        /// </summary>
        private static LicenseResult Failure(LicenseStatus status, string message) {
            return new LicenseResult {
                Status = status,
                Message = "❌ " + message
            };
        }

        private static void LogError(string message) {
        }
    }
}
