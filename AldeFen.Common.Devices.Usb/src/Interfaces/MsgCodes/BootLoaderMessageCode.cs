/*
 * Gives names to the single-byte command and reply codes used when talking to the bootloader. The
 * values are listed out of order and are not contiguous, so casting an arbitrary received byte to
 * this enum can yield a value with no name; Enum.IsDefined can check for that.
 */
namespace AldeFen.Common.Devices.Usb.Interfaces.MsgCodes
{
    public enum BootLoaderMessageCode : byte
    {
        BOOT_CMD_PING                 = 202,
        BOOT_CMD_EDEFFLASH            = 237,
        BOOT_CMD_EALLFLASH            = 234,
        BOOT_CMD_PFLASH               = 255,
        BOOT_CMD_BFLASH               = 251,
        BOOT_CMD_WRITE                = 17,
        BOOT_CMD_EOF                  = 239,
        BOOT_CMD_RESTART              = 82,
        BOOT_CMD_SHUTDOWN             = 83,
        BOOT_CMD_IMEI                 = 81,
        BOOT_CMD_PRODUCT_NAME         = 85,
        BOOT_CMD_FIRMWARE_VERSION     = 90,
        BOOT_CMD_BOOTLOADER_VERSION   = 91,
        BOOT_CMD_TASK_ERROR           = 224,       
        BOOT_CMD_TASK_COMPLETE        = 192,
        BOOT_CMD_BLOCK_ERASED         = 235,
        BOOT_CMD_BLOCK_COUNT          = 188,
        BOOT_CMD_READFLASH            = 117,
        /// <summary>
        /// These two are reply codes mixed in with the command codes, and they share the same byte
        /// range.
        /// </summary>
        NAK_PING                      = 172,
        ACK                           = 6
    }
}
