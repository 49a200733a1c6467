/*
 * Gives names to the 16-bit message codes, stored as ushort, that are exchanged with the device in
 * app mode.
 */
namespace AldeFen.Common.Devices.Usb.Interfaces.MsgCodes
{
    public enum DelBinMessages : ushort
    {
        DELBIN_VERSION               = 0xa001,
        DELBIN_NAV_DATA_OUT          = 0xa010,
        DELBIN_SAT_INFO_OUT          = 0xa020,
        /// <summary>
        /// The request and reply share 0xc020, so turning that value back into a name returns only
        /// one of the two names.
        /// </summary>
        DELBIN_MAPPKG_COUNT_REQ      = 0xc020,
        DELBIN_MAPPKG_COUNT_OUT      = 0xc020,
        DELBIN_FVT                   = 0xfc00,
        DELBIN_TABLE_VERSION         = 0xfc01,
        DELBIN_READ_TABLE            = 0xfc02,
        DELBIN_WRITE_TABLE           = 0xfc03,
        DELBIN_RESET_DEVICE_FOR_FLASH= 0xfc04,
        DELBIN_READ_FLASH            = 0xfc05,
        DELBIN_APPLY_DEFAULT_SETTINGS= 0xfc06,
        DELBIN_RESET_DEVICE_REQ      = 0xaaFE,
        DELBIN_RESET_FOR_MASS_STORAGE= 0xfc07,
        DELBIN_READ_APP_MODE         = 0xfc08,
        DELBIN_RESET_ON_EJECT        = 0xfc09
    }
}
