/*
 * Enumerations for the file kinds (all, FPGA, DSP, AMIC) and for how files are packaged for
 * upload.
 */
namespace RalbeLio
{
    public enum FileType
    {
        Type_All,
        Type_FPGA,
        Type_DSP,
        Type_AMIC
    };

    public enum UploadType
    {
        NONE,
        ONE_ALL_IN_BIN,
        INDIVIDUAL_BIN_FILES
    }
}
