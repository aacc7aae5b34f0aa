/*
 * Maps each listed ExitCode value to a short human-readable message through a single switch, with
 * cases grouped into general, configuration, license and processing-error codes.
 */
namespace DriveExportLIB
{
    // Descriptions for exit codes
    public class ExitCodeDescription
    {
        /// <summary>
        /// Static and stateless, so it can be called without an instance; the result is display
        /// text only and carries no numeric code.
        /// </summary>
        public static string Get(ExitCode exitCode)
        {
            switch (exitCode)
            {
                case ExitCode.OK:
                    return "OK";
                case ExitCode.GLOBAL_EXECPTION:
                    return "Global error";
                case ExitCode.ABORTED:
                    return "Process aborted by user";

                // Config
                case ExitCode.CONFIG_FILE_NOT_SPECIFIED:
                    return "Configuration file was not specified";
                case ExitCode.CONFIG_FILE_DOES_NOT_EXIST:
                    return "Configuration file does not exist";
                case ExitCode.CANNOT_READ_OR_INVALID_CONFIG_FILE:
                    return "Cannot read or invalid configuration file";

                // License
                case ExitCode.LICENSE_VALIDATION_FAILED:
                    return "License validation failed";

                // Errors 
                case ExitCode.USER_ERROR_PRESENT:
                    return "There is one or more errors processing the Users";
                case ExitCode.DOCUMENT_ERROR_PRESENT:
                    return "There is one or more errors processing the Documents";

                // The over-quota codes, for team drives here and for users below, describe license
                // limits rather than failures on individual items.
                case ExitCode.OVERQUOTA_TEAMDRIVE:
                    return "Team Drive license over quota";

                case ExitCode.TEAMDRIVE_ERROR_PRESENT:
                    return "There is one or more errors processing the Team Drives";

                // New for Rel 4.0

                // *****************
                // for Drive Export
                case ExitCode.OVERQUOTA_USER:
                    return "Too many users. Usage is over license quota.";
                case ExitCode.LICENSE_FILE_DOES_NOT_EXIST:
                    return "License file not found.";
                case ExitCode.LICENSE_EXPIRED:
                    return "License expired.";
                case ExitCode.LICENSE_FILE_SIGNATURE_KO:
                    return "License file is corrupted.";

                // Any value without a case, including one cast from an unknown integer, returns an
                // empty string rather than throwing, so callers should treat an empty result as
                // having no description.
                default:
                    return string.Empty;
            }
        }
    }
}
