namespace RALNEVEX
{
    /// <summary>
    /// IDevice should be implemented by any nonUI classes.  Any services these classes need can be declared here, and should be implemented in each platform's
    /// nonUI class (stored in SitesOutreachBLE.iOS and SitesOutreachBLE.Android).  By including the function here,
    /// we can use a reference to this interface so all platform specific code is abstracted to the appropriate implementation.
    /// </summary>
    public interface IDevice
    {
        /// <summary>
        /// Used to find a data folder for storing files (like SQLite data), on the device.
        /// </summary>
        /// <returns>Absolute file system path associated with the device/OS.</returns>
        string GetDocumentsPath();
        /// <summary>
        /// PIN pairing (hijacking) to prevent it from showing up.
        /// </summary>
        void HijackPairing();
        /// <summary>
        /// Each platform supplies its own update check, so shared code calls it only through this
        /// interface.
        /// </summary>
        void CheckForUpdate();
    }
}
