/*
 * Creates and reads trial keys of the form TRIAL-<encrypted ticks>-<readable date>. The expiry's
 * tick count is encrypted with TripleDES and Base64-encoded. ParseTrialExpiry decrypts only the
 * second segment, so the readable date at the end has no effect on the parsed expiry. The returned
 * DateTime is built from ticks alone, so its Kind is Unspecified.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

internal class TrialKey
{
    internal static string CreateTrialKey(DateTime utcExpires)
    {
        //  Encode date/time in a format more resistant to reverse engineering.
        return "TRIAL" + "-" + EncodeBase64(utcExpires.Ticks.ToString()) + "-" + utcExpires.ToString();
    }

    internal static DateTime ParseTrialExpiry(string trialKey)
    {
        //  Decode trial data for application.
        string[] segments = trialKey.Split('-');
        return new DateTime(Convert.ToInt64(DecodeBase64(segments[1])));
    }

    private static ICryptoTransform GetTransform(bool encrypt)
    {
        using (TripleDESCryptoServiceProvider lservice = new TripleDESCryptoServiceProvider())
        {
            byte[] key = Encoding.ASCII.GetBytes("REPLACE_TRIALKEY");
            byte[] vc = Encoding.ASCII.GetBytes("v<G(t%9p");
            if (encrypt)
            {
                return lservice.CreateEncryptor(key, vc);
            }
            else
            {
                return lservice.CreateDecryptor(key, vc);
            }
        }
    }

    private static string DecodeBase64(string etext)
    {
        using (MemoryStream mstream = new MemoryStream(Convert.FromBase64String(etext)))
        {
            // Decrypts in a single Read into a buffer the size of the Base64 text, which is at
            // least the ciphertext length.
            CryptoStream cstream = new CryptoStream(mstream, GetTransform(false), CryptoStreamMode.Read);
            byte[] bytes = new byte[etext.Length];
            int count = cstream.Read(bytes, 0, bytes.Length);
            return Encoding.ASCII.GetString(bytes, 0, count);
        }
    }


    private static string EncodeBase64(string etext)
    {
        using (MemoryStream mstream = new MemoryStream())
        {
            CryptoStream cstream = new CryptoStream(mstream, GetTransform(true), CryptoStreamMode.Write);
            byte[] bytes = Encoding.ASCII.GetBytes(etext);
            cstream.Write(bytes, 0, bytes.Length);
            // FlushFinalBlock writes the last padded block before the bytes are taken from the
            // memory stream.
            cstream.FlushFinalBlock();
            return Convert.ToBase64String(mstream.ToArray());
        }
    }

}
