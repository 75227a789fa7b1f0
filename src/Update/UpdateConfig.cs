using WindowsFirewallControl.Services;

namespace WindowsFirewallControl.Update
{
    /// <summary>
    /// Holds the result of an update check, including error details when HasError is set.
    /// </summary>
    class UpdateConfig
    {
        private string m_Exception;

        public bool IsNewVersion { get; set; }
        public bool IsBetaVersion { get; set; }
        public string Version { get; set; }
        public string Url { get; set; }
        public bool HasError { get; set; }

        /// <summary>
        /// The text of ExceptionKey when one is set, else the message of the failure.
        /// </summary>
        public string Exception
        {
            get => ExceptionKey != null ? TranslationService.GetValue(ExceptionKey) : m_Exception;
            set => m_Exception = value;
        }

        /// <summary>
        /// Key of the program's own text for the error (603 wrong format, 604 time-out), looked up
        /// only when the error is shown.
        /// </summary>
        public string ExceptionKey { get; set; }

        public string Message { get; set; }
        public string InstallerLocation { get; set; }
    }
}
