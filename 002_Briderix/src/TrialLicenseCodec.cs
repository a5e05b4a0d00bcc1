/*
 * Encodes a date into a trial string and reads it back. CreateTrialLicense produces TRIAL-, then
 * the tick count encrypted with Triple DES and encoded as Base64, then a dash and the date's
 * default text. ParseTrialLicense decrypts the second dash-separated part back into ticks.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

internal class TrialLicenseCodec {
    #region Class Properties and Methods
    internal static string CreateTrialLicense(DateTime date) {
        //convert ticks to ascii
        string lTicks = date.Ticks.ToString();
        return  "TRIAL-" + EncryptString(lTicks) + "-" + date.ToString();
    }
    internal static DateTime ParseTrialLicense(string trialString) {
        // Only part 1 is read, so the date text added at creation is ignored; Base64 contains no
        // dash, which keeps part 1 whole.
        string[] parts = trialString.Split(new char[] { '-' });
        return new DateTime(Convert.ToInt64(DecryptString(parts[1])));
    }
    private static ICryptoTransform CreateDecryptTransform(bool encrypt) {
        using (var tdes = new TripleDESCryptoServiceProvider()) {
            byte[] decryptKey = Encoding.ASCII.GetBytes("TRIAL_KEY_PLHDR!");
            byte[] decryptIv = Encoding.ASCII.GetBytes("IV_PLHDR");
            // Both directions use the same key and IV, so only output from EncryptString decrypts
            // here.
            return encrypt ? tdes.CreateEncryptor(decryptKey, decryptIv) : tdes.CreateDecryptor(decryptKey, decryptIv);
        }
    }
    private static string DecryptString(string rawData) {
        using (var ms = new MemoryStream(Convert.FromBase64String(rawData))) {
            var cs = new CryptoStream(ms, CreateDecryptTransform(false), CryptoStreamMode.Read);              
            // The Base64 text is longer than the ciphertext it encodes, and the padded ciphertext
            // is at least as long as the plaintext.
            byte[] decryptedBytes = new byte[rawData.Length];
            int byteLength = cs.Read(decryptedBytes, 0, decryptedBytes.Length);
            return new ASCIIEncoding().GetString(decryptedBytes, 0, byteLength);
        }
    }
    private static string EncryptString(string rawData) {
        using (var ms = new MemoryStream()) {
            var cs = new CryptoStream(ms, CreateDecryptTransform(true), CryptoStreamMode.Write);
            byte[] bytes = Encoding.ASCII.GetBytes(rawData);
            cs.Write(bytes, 0, bytes.Length);
            // Writes the padded final block so that ms holds the complete ciphertext.
            cs.FlushFinalBlock();
            return Convert.ToBase64String(ms.ToArray());
        }
    }
    #endregion
}
