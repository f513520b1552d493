using System;
using System.Diagnostics;

namespace PeltaTix.Helpers
{
    /// <summary>
    /// The local licence check and the trial clock guard. Only vendor-signed keys
    /// (<see cref="SignedLicense"/>) bound to this machine are accepted.
    /// </summary>
    public static class LicenseManager
    {
        private static readonly object _timeLock = new object();
        private static DateTime _latestTimeSeen = DateTime.MinValue;
        private static readonly Stopwatch _sinceLastReading = Stopwatch.StartNew();

        public static bool ValidateLicenseKey(string key, string hardwareId)
        {
            return ValidateAnyLicenseKey(key, hardwareId, out _);
        }

        /// <summary>True for a key in any accepted form that is valid for this hardware id; gives its expiry.</summary>
        public static bool ValidateAnyLicenseKey(string key, string hardwareId, out DateTime expiry)
        {
            expiry = DateTime.MinValue;
            return SignedLicense.IsSignedKey(key) && SignedLicense.TryValidate(key, hardwareId, out expiry, out _);
        }

        /// <summary>
        /// Records a reading of the clock and returns the latest time seen so far, moved on by the
        /// time that really passed since (a monotonic clock). A clock that is set back therefore
        /// never moves the returned time back, nor stops it.
        /// </summary>
        public static DateTime ProtectTime(DateTime now)
        {
            lock (_timeLock)
            {
                _latestTimeSeen += _sinceLastReading.Elapsed;
                _sinceLastReading.Restart();
                if (now > _latestTimeSeen) _latestTimeSeen = now;
                return _latestTimeSeen;
            }
        }
    }
}
