namespace SEOTool.Services.Licensing
{
    /// <summary>
    /// Client of the licensing server: activation, daily verification, plans and payments.
    /// </summary>
    public class LicenseClientService
    {
        /// <summary>
        /// The licensing server's fixed address.
        /// </summary>
        public static string GetDefaultEndpoint() => "https://licensing.seotool.app/api/v1";
    }
}
