namespace PatientApp.Data
{
    /// <summary>
    /// QA switches that override live behaviour. Several of them pair a flag with stored values:
    /// the original_ and Original members sit next to the unavailable-server values kept for the
    /// same setting.
    /// </summary>
    public interface IEtpData
    {
        //
        // Summary:
        //      Try to mock a BLE enabled device.  
        //      Overrides the real ble capability state with the current etpdata bool value
        bool IsBleCapable { get; set; }

        //
        // Summary
        //      false -> BLE detection is overriden only on startup
        //      true  -> BLE detection is overriden on setup and startup
        bool OverrideBleCapability { get; set; }

        /// 
        /// Summary:
        ///     This option disables network monitoring logic to simulate a cellular disabled device since it is not
        ///     possible to simply disable the modem capability all by itself.
        bool DisableCellularCapability { get; set; }

        /// 
        /// Summary:
        ///     override cellular network status for QA testing
        bool OverrideCellularData { get; set; }

        ///
        /// Summary:
        ///     Mock a device for QA testing with mock BleManager
        bool MockDevice { get; set; }

        /// 
        /// Summary:
        ///     Mock the MerlinDotNetService
        bool MockMerlinDotNet { get; set; }

        //
        // Summary:
        //     Disables UI animations
        bool DisableAnimations { get; set; }

        /// <summary>
        /// Server-unavailable simulation. ServerUnavailableEnvironmentData and
        /// ServerUnavailableContentUrls are the matching values kept alongside it.
        /// </summary>
        bool MerlinServerUnavailable { get; set; }

        /// <summary>
        /// Pairs with original_IoTHubConnectionString and azureunavailable_IoTHubConnectionString.
        /// </summary>
        bool AzureServerUnavailable { get; set; }

        bool CorruptPatientIdentityRecord { get; set; }

        bool TestDimScriptEnabled { get; set; }

        bool ForceVerboseLogging { get; set; }

        bool NGQCyberEnabled { get; set; }

        bool ValidateSignatures { get; set; }

        bool BypassPostCommit { get; set; }

        bool InternalServerError { get; set; }

        bool CorruptStaticScript { get; set; }

        bool ThrowProfileExecutionException { get; set; }

        //
        // Summary:
        //      Store the profile returned to us by the server.
        string original_DimVersion { get; set; }

        ServerEnvironmentData ServerUnavailableEnvironmentData { get; set; }

        /// <summary>
        /// Kept next to ServerUnavailableContentUrls so both sets of URLs are held at once.
        /// </summary>
        ContentUrls OriginalContentUrls { get; set; }

        ContentUrls ServerUnavailableContentUrls { get; set; }
        
        /// <summary>
        /// Lower-case name as it stands. Renaming it changes any name-based serialization of this
        /// member.
        /// </summary>
        string original_IoTHubConnectionString { get; set; }
        
        string azureunavailable_IoTHubConnectionString { get; set; }
    }
}
