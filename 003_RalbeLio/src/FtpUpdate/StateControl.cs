/*
 * Names the states of an FTP update, from idle through to success or failure.
 */
namespace FtpUpdate
{
    public enum StateControl
    {
        IDEL,

        CHECK_BOOT_LOADER,

        UPDATE_BOOT_LOADER,

        FTP_UPLOAD,

        SUCCESS,

        FAILED
    }
}
