/*
 * Holds the fields of a license and builds them from a field dictionary. Numbers and the expiry
 * are parsed with the invariant culture, so the machine's locale can't change the result.
 */
using DriveExport.SharedCode;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DriveExportLIB
{
    public class LicenseData2
    {
        public string DomainName { get; set; }
        public string Code { get; set; }
        public int MaxUsers { get; set; }
        public bool IsPaid { get; set; }
        public int TeamDriveDocsQuota { get; set; }
        public DateTime ExpirationDT { get; set; }

        // Build from the fields of a verified license file (LicenseFile.GetLicenseData)
        public static LicenseData2 BuildFromDictionary(Dictionary<string, string> dict)
        {
            // Each field is read with the indexer, so a missing key throws KeyNotFoundException.
            // IsPaid is true for "1" or any casing of "true", and any other value gives false. An
            // expiry with no zone, such as a bare date, is read as UTC and kept in UTC.
            return new LicenseData2()
            {
                DomainName = dict[LicenseFile.Field.DOMAIN],
                Code = dict[LicenseFile.Field.CODE],
                MaxUsers = int.Parse(dict[LicenseFile.Field.MU], CultureInfo.InvariantCulture),
                IsPaid = dict[LicenseFile.Field.IPD] == "1" || dict[LicenseFile.Field.IPD].Equals("true", StringComparison.OrdinalIgnoreCase),
                TeamDriveDocsQuota = int.Parse(dict[LicenseFile.Field.TDDQ], CultureInfo.InvariantCulture),
                ExpirationDT = DateTime.Parse(dict[LicenseFile.Field.EXPDT], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)
            };
        }
    }
}
