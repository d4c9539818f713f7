namespace SEOTool.Services.Licensing
{
    /// <summary>
    /// The licence state the program goes by: valid only for an entitlement whose signature,
    /// device binding, expiry and status LicenseVerificationService accepted.
    /// </summary>
    public class LicensingState
    {
        public bool IsValid { get; set; }
        public bool IsPaid { get; set; }
        public bool IsTrial { get; set; }
        public bool ClockRollbackDetected { get; set; }
        public int DaysRemaining { get; set; }
        public string LicenseKey { get; set; } = "";
        public string StatusMessage { get; set; } = "";
    }
}
