/*
 * Defines the numeric process exit codes a DriveExport run reports, with 0 for success and the
 * rest for distinct failure causes.
 */
namespace DriveExportLIB
{
    /// <summary>
    /// List of all possible exit codes for DriveExport application
    /// </summary>
    public enum ExitCode
    {
        OK = 0,
        GLOBAL_EXECPTION = 1,
        /// <summary>
        /// No member has the value 2, so an exit code of 2 has no name here.
        /// </summary>
        ABORTED = 3,
        CONFIG_FILE_NOT_SPECIFIED = 10,
        CONFIG_FILE_DOES_NOT_EXIST = 11,
        CANNOT_READ_OR_INVALID_CONFIG_FILE = 12,
        LICENSE_VALIDATION_FAILED = 13,
        USER_ERROR_PRESENT = 14,
        DOCUMENT_ERROR_PRESENT = 15,
        OVERQUOTA_TEAMDRIVE = 16,
        TEAMDRIVE_ERROR_PRESENT = 17,
        OVERQUOTA_USER = 18,
        LICENSE_FILE_DOES_NOT_EXIST = 19,
        LICENSE_EXPIRED = 20,
        LICENSE_FILE_SIGNATURE_KO = 21
    }
}
