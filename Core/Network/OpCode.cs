namespace Core.Network
{
    /// <summary>
    /// Sent as an int inside each encrypted message, so existing values must keep their numbers.
    /// </summary>
    public enum OpCode
    {
        SetSessionId = 1,
        RefreshConfig = 2,
        GetCapabilitiesAndPlatformInfo = 3,
        JobRelease = 4,
        StartExternalLogin = 5,
        StartExternalLogout = 6,
        NotifyStartJob = 7,
        NotifyFinishJob = 8,
        GetAllLog = 9,
        UpdateLicense = 10,
        GetJobs = 11
    }
}
