namespace SyncDesk.Wpf
{
    using System.ComponentModel;
    using inReach.Sync.Resources;

    /// <summary>
    /// IMEI input model that provides basic validation for XAML controls that need it (aka DFU process).
    /// </summary>
    public class Imei : IDataErrorInfo
    {
        /// <summary>
        /// The smallest 15-digit number; shorter numeric input is rejected.
        /// </summary>
        private const long MIN_IMEI = 100000000000000L; // 15 digits

        private bool _firstCheck;

        public Imei()
        {
        }

        public string Value { get; set; }
        
        // We don't want to display error when source -> target is bound for first time
        public string this[string columnName]
        {
            get
            {
                if (!_firstCheck)
                {
                    _firstCheck = true;
                    return "";
                }

                return IsValid ? "" : RESOURCES_SYNCAPP.SYNCAPP_IMEI_INPUT_IMEI_INVALID;
            }
        }

        public bool IsValid
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Value))
                {
                    return false;
                }

                // parse into a long if possible
                long value;
                // Rejects non-digits, signs outside the long range and overflow; input such as
                // "+123..." or with surrounding spaces is still accepted by the default parse
                // rules.
                if (!long.TryParse(Value, out value))
                {
                    return false;
                }

                return value >= MIN_IMEI;
            }
        }

        public string Error { get; set; } // Not used, vestige of interface
    }
}
