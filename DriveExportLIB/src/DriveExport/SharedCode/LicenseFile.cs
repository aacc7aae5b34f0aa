/*
 * Writes and reads signed licence files. CreateFileBody turns a key/value map into CRLF-separated
 * text with an RSA SHA-256 signature line, and GetLicenseData parses that text back and checks the
 * signature. Both directions sign or verify the same bytes from ConvertLicenseDictToBytes, which
 * sorts the keys and drops SIG. Because of that, the order of lines in the file does not matter,
 * and '#' lines are never signed. One RSA key, loaded in the constructor, serves both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DriveExport.SharedCode
{
    public class LicenseFile
    {
        public static class Field
        {
            public static readonly string DOMAIN = "DOMAIN";
            public static readonly string CODE = "CODE";
            public static readonly string MU = "MU";
            public static readonly string IPD = "IPD";
            public static readonly string TDDQ = "TDDQ";
            public static readonly string EXPDT = "EXPDT";
            public static readonly string SDC = "SDC";
            public static readonly string SIG = "SIG";
        }
        private static string NEWLINE = "\r\n";
        private RSACryptoServiceProvider _rsa;
        public LicenseFile(string rsaXmlConfig)
        {
            _rsa = new RSACryptoServiceProvider();
            // Signing needs the private key parameters in this XML; verifying needs only the
            // public ones.
            _rsa.FromXmlString(rsaXmlConfig);
        }
        public byte[] CreateFileBody(Dictionary<string, string> licData)
        {
            byte[] licSerializedData = ConvertLicenseDictToBytes(licData);
            byte[] signedBytes = _rsa.SignData(licSerializedData, SHA256.Create());
            StringBuilder sb = new StringBuilder();
            sb.Append("# --------------------------- " + NEWLINE);
            sb.Append("# DriveExport License File    " + NEWLINE);
            sb.Append("# https://www.vendors.example " + NEWLINE);
            sb.Append("# --------------------------- " + NEWLINE);
            foreach (var item in licData)
            {
                sb.Append(item.Key + "=" + item.Value + NEWLINE);
            }
            sb.Append(LicenseFile.Field.SIG + "=" + Convert.ToBase64String(signedBytes) + NEWLINE);
            sb.Append("# ------------------------------" + NEWLINE);
            sb.Append("# File is signed. Do not modify." + NEWLINE);
            // The timestamp is on a '#' line, so reading skips it and it is not part of the signed
            // data.
            sb.Append("# " + DateTime.UtcNow.ToString("O") + NEWLINE);
            sb.Append("# ------------------------------" + NEWLINE);
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        public Dictionary<string, string> GetLicenseData(byte[] fileBody)
        {
            // Lines must be separated by CRLF; empty lines and lines starting with '#' are dropped
            // before parsing.
            string[] lines = Encoding.UTF8.GetString(fileBody).Split(new string[] { NEWLINE }, StringSplitOptions.None).Where(x => !string.IsNullOrEmpty(x)).Where(x => !x.StartsWith("#")).ToArray();

            Dictionary<string, string> licInfo = new Dictionary<string, string>();
            for (int i = 0; i < lines.Length; i++)
            {
                // Splitting at the first '=' keeps any later '=' characters in the value, which
                // the base64 padding on the SIG line needs.
                int splitIndex = Array.IndexOf(lines[i].ToCharArray(), '=');
                if (splitIndex < 0)
                {
                    throw new ApplicationException(string.Format("SplitIndex error {0}", splitIndex));
                }
                string key = lines[i].Substring(0, splitIndex);
                string value = lines[i].Substring(splitIndex + 1);
                // A repeated key makes Add throw.
                licInfo.Add(key, value);
            }
            byte[] licSerializedData = ConvertLicenseDictToBytes(licInfo);
            // A body with no SIG line throws KeyNotFoundException here, while a signature that
            // does not match returns null.
            byte[] licSignature = Convert.FromBase64String(licInfo[LicenseFile.Field.SIG]);
            if (!_rsa.VerifyData(licSerializedData, SHA256.Create(), licSignature))
            {
                return null;
            }
            return licInfo;
        }

        private byte[] ConvertLicenseDictToBytes(Dictionary<string, string> licData)
        {
            // Every map must contain SDC or the lookup below throws; when SDC is "1" the DOMAIN
            // line is written to the file but not covered by the signature.
            Dictionary<string, string> licCopy = new Dictionary<string, string>(licData);
            // remove DOMAIN from serialized data for SDC lics
            if (licCopy[LicenseFile.Field.SDC] == "1")
            {
                licCopy.Remove(LicenseFile.Field.DOMAIN);
            }            
            if (licCopy.ContainsKey(LicenseFile.Field.SIG)) { licCopy.Remove(LicenseFile.Field.SIG); }
            StringBuilder sb = new StringBuilder();
            foreach (var item in licCopy.OrderBy(x=>x.Key))
            {
                // Example: CODE=A, SDC=0, MU=5 serialize as "CODE=A#MU=5#SDC=0#".
                sb.Append(item.Key + "=" + item.Value + "#");
            }
            return Encoding.UTF8.GetBytes(sb.ToString());
        }
    }
}
