/*
 * Carries the outcome of a license check as a plain set of settable properties, with no logic,
 * checks or defaults beyond the language's own false, zero and null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Yerel3D
{
    public class LicenseValidationResult
    {
        public bool IsValid { get; set; }
        public bool IsTrial { get; set; }
        public bool IsBanned { get; set; }
        public string Plan { get; set; }
        public int DaysLeft { get; set; }
        public int MaxPieces { get; set; }
        public string Email { get; set; }
        public string Hwid { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsOfflineCached { get; set; }
        
        /// <summary>
        /// Referral values are stored independently; nothing here relates them to DaysLeft or
        /// limits their range.
        /// </summary>
        public string ReferralCode { get; set; }
        public int ReferralCount { get; set; }
        public int ReferralBonusDays { get; set; }
        public int ReferralMaxDays { get; set; }
    }

}
