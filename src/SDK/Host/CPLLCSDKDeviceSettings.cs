namespace SOLNOTEC.SDK.Host
{
    /// <summary>
    /// How a driver presents itself to the host: kind, server items, and UI choices.
    /// </summary>
    public class CPLLCSDKDeviceSettings
    {
        #region kind
        public bool isExtension;
        public string licenseKey = string.Empty;
        public string licenseBundle = string.Empty;
        public bool isDevice;
        public bool useSaveState;
        #endregion
        #region server items
        /// <summary>Adds "SMTP Server" and "SMTP Port".</summary>
        public bool isTcp;
        public string defHost = string.Empty;
        public int defPort;
        /// <summary>Adds "SMTP Username" and "SMTP Password".</summary>
        public bool hasLogin;
        public bool loginRequired;
        public string defUsername = string.Empty;
        public string defPassword = string.Empty;
        #endregion
        #region UI
        public string coverType = string.Empty;
        public string uiTitle = string.Empty;
        public string iconClose = string.Empty;
        public bool promptScreen;
        public bool promptClick;
        public bool promptFields;
        public bool promptPin;
        public bool promptAuto;
        public bool promptFeedback;
        public bool promptTileOnly;
        public bool promptPolling;
        public bool promptIcons;
        public bool defClick;
        public bool defFeedback;
        public bool defHome;
        public bool defRoom;
        public bool defTileOnly;
        #endregion
    }
}
