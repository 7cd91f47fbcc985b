namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Describes the device behind a button list.
    /// </summary>
    public class SOLNOTECListButtonsDevice
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>JSON array of the device's web pages.</summary>
        public string URL { get; set; } = string.Empty;
    }
}
