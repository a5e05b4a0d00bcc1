/*
 * Runs a 30-day trial with license-key checks, showing its notices through MessageForm. CheckTrial
 * is the startup check: on the very first run it records the first-use time; otherwise it accepts
 * a stored valid key or shows either the remaining days or the expiry prompt.
 * CheckTrialPeriodically repeats a lighter check later. Both rely on shared static flags for a
 * dialog in progress, the last prompt time and an earlier successful verification. A key is valid
 * when its last segment matches a six-character hex checksum computed by repeated table-driven CRC
 * rounds over its first three segments.
 */
using Briderix.Sockets;
using System;
using System.Net.Sockets;
using System.Security;
using System.Threading.Tasks;
using System.Text;
using System.Windows.Forms;
using System.Reflection;
using System.Collections.Generic;
using Briderix.Snmp.Samples;
using Briderix.Snmp.Samples.Properties;

internal class TrialManager
{
    #region Vars

    /// <summary>
    /// Identifies the product both in keys and in MessageForm's purchase-link lookup.
    /// </summary>
    private const string ACTIVATION_ID = "6000";
    public const string PurchaseUrl = "https://www.snmpvendor.example/products/powersnmp-network-manager#buy-now";
    private const string expireMessage = "Thank you for using PowerSNMP Network Manager. Your free 30-day trial period has expired. To continue using this application, a license key must be purchased with the link below.\r\n\r\nEnter a license key now?";
    private const string expireTitle = "PowerSNMP Network Manager Trial Expired";
    private const string newTrialMessage = "Thank you for using PowerSNMP Network Manager. Your free 30-day trial period begins now. A license key may be purchased with the link below.";
    private const string newTrialTitle = "PowerSNMP Network Manager 30-day Free Trial";
    private const string trialTimeMessage = "Thank you for using PowerSNMP Network Manager. You have {0} days left in the trial period. A license key may be purchased with the link below.";

    #endregion

    #region Fields

    /// <summary>
    /// Created once and reused for every background prompt.
    /// </summary>
    private static Action queuedAction;
    /// <summary>
    /// Time the last trial prompt closed; it starts when the type is first used, so periodic
    /// notices wait more than one whole day.
    /// </summary>
    private static DateTime lastTrial = DateTime.Now;
    /// <summary>
    /// Set while any trial dialog is open, so periodic checks do not open another.
    /// </summary>
    private static bool showingUI = false;
    /// <summary>
    /// Set after one successful match; afterwards only calls that pass true to IsLicenseValid skip
    /// the recheck.
    /// </summary>
    private static bool licenseVerified = false;

    /// <summary>
    /// Number of checksum bytes turned into text, two hex digits each, giving six characters.
    /// </summary>
    private const int maxPasses = 3;
    /// <summary>
    /// Number of hashing rounds over the bytes.
    /// </summary>
    private const ulong minRange = 10;
    
    #endregion

    #region Public Methods

    public static void CheckTrial()
    {
        showingUI = true;
        string firstUse = Settings.Default.FirstUse;
        if (String.IsNullOrEmpty(firstUse)) // this is the first time the program has ever started
        {
            // Stored as local-time text and parsed back by GetFirstUseDate.
            Settings.Default.FirstUse = DateTime.Now.ToString();
            Settings.Default.Save();
            MessageForm trialMessage = new MessageForm(newTrialMessage, newTrialTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk, ACTIVATION_ID, true);
            trialMessage.ShowDialog();
            lastTrial = DateTime.Now;
            showingUI = false;
            return;
        }

        // An unparseable date yields MinValue, so the span below is huge and the expiry path runs.
        DateTime originalDate = GetFirstUseDate();

        // if license exists and is correct, begin program normally
        if (IsLicenseValid(Settings.Default.LicenseKey, false)) { return; }

        DateTime now = DateTime.Now;
        // Days counts whole days only: 29 days 23 hours gives 29, which still shows the notice
        // with 30 − 29 = 1 day left.
        TimeSpan timespan = now.Subtract(originalDate);

        // not a valid license, so check expiration (should be within 30 days)
        if (timespan.Days < 30)
        {
            now = DateTime.Now;
            if (now.Subtract(originalDate).Days <= 30)
            {
                DisplayTrialInformation(true);
                lastTrial = DateTime.Now;
                showingUI = false;
                return;
            }
        }
        
        // After 30 whole days, or without a parseable start date, the blocking expiry prompt runs.
        ShowFinalTrialMessage();

        lastTrial = DateTime.Now;
        showingUI = false;
    }

    private static DateTime GetFirstUseDate()
    {
        DateTime output;
        bool parseSuccess = DateTime.TryParse(Settings.Default.FirstUse, out output);
        if (parseSuccess) { return output; }
        return DateTime.MinValue;
    }

    /// <summary>
    /// Meant for repeated calls; it returns at once while a dialog is open or a key has already
    /// verified. Before day 27 it shows a non-blocking notice only when more than one whole day has
    /// passed since the last prompt. From day 31 on it shows the expiry prompt, and days 27 to 30
    /// show nothing.
    /// </summary>
    public static void CheckTrialPeriodically()
    {
        DateTime now;
        DateTime expires = GetFirstUseDate();

        // don't prompt if not allowed
        if (showingUI || IsLicenseValid(Settings.Default.LicenseKey, true)) { return; }

        if (!showingUI)
        {
            now = DateTime.Now;
            TimeSpan timespan = now.Subtract(expires);
            if (timespan.Days < 27)
            {
                now = DateTime.Now;
                timespan = now.Subtract(lastTrial);
                if (timespan.Days > 1)
                {
                    DisplayTrialInformation(false);
                    return;
                }
            }
        }

        if (DateTime.Now.Subtract(expires).Days > 30) // trial period has run out
        {
            ShowFinalTrialMessage();
        }
    }

    public static string GetRemainingDaysText()
    {
        return GetRemainingDays().ToString();
    }

    /// <summary>
    /// Whole days since first use, subtracted from 30; after expiry this goes negative, e.g. 33
    /// elapsed days gives −3.
    /// </summary>
    public static int GetRemainingDays()
    {
        DateTime expires = GetFirstUseDate();
        TimeSpan timespan = DateTime.Now.Subtract(expires);
        return 30 - timespan.Days;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// The modal path blocks and clears the flag itself; the other path leaves showingUI set until
    /// the background dialog closes.
    /// </summary>
    private static void DisplayTrialInformation(bool modal)
    {
        showingUI = true;
        if (modal)
        {
            MessageForm trialMessage = new MessageForm(String.Format(trialTimeMessage, GetRemainingDaysText()), newTrialTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk, ACTIVATION_ID, true);
            trialMessage.ShowDialog();
            lastTrial = DateTime.Now;
            showingUI = false;
            return;
        }
        if (queuedAction == null)
        {
            queuedAction = new Action(displayTrialInformationLocal);
        }
        Task.Run(queuedAction); // returns immediately, does not keep the rest of the program waiting
    }
    /// <summary>
    /// Runs on a thread-pool thread and resets lastTrial and showingUI only after the dialog
    /// closes.
    /// </summary>
    private static void displayTrialInformationLocal()
    {
        MessageForm trialMessage = new MessageForm(String.Format(trialTimeMessage, GetRemainingDaysText()), newTrialTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk, ACTIVATION_ID, true);
        trialMessage.ShowDialog();

        lastTrial = DateTime.Now;
        showingUI = false;
    }

    /// <summary>
    /// Rereads the stored key on each pass, so the loop ends only when the stored key validates.
    /// Yes opens the key entry form. Any other answer, closing included, exits the application and
    /// returns with showingUI still set.
    /// </summary>
    private static void ShowFinalTrialMessage()
    {
        showingUI = true;
        while (!IsLicenseValid(Settings.Default.LicenseKey, false))
        {
            MessageForm expiredMessage = new MessageForm(expireMessage, expireTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, ACTIVATION_ID, true);
            DialogResult expiredResult = expiredMessage.ShowDialog();
            switch (expiredResult)
            {
                case DialogResult.Yes:
                    LicenseEntryForm licenseEntryForm = new LicenseEntryForm();
                    licenseEntryForm.StartPosition = FormStartPosition.CenterScreen;
                    licenseEntryForm.ShowDialog();
                    break;
                default:
                    Application.Exit();
                    return;
            }
        }

        lastTrial = DateTime.Now;
        showingUI = false;
    }

    /// <summary>
    /// Rebuilds the expected key from the supplied one and compares the whole string. The expected
    /// key is the activation id, the entry assembly's major.minor version, the unchanged third
    /// segment, then the checksum of the first three segments joined by dashes. Empty keys and any
    /// exception give false.
    /// </summary>
    public static bool IsLicenseValid(string key, bool isRenderKeyException)
    {
        if (String.IsNullOrEmpty(key)) { return false; }

        // With isRenderKeyException true, a key verified earlier is accepted without recomputing
        // the checksum.
        if (licenseVerified)
        {
            if (isRenderKeyException)
            {
                return true;
            }
        }

        string[] parts;
        string keyFormat;
        try
        {
            parts = key.Split('-');
            if(parts.Length != 4)
            {
                return false;
            }

            keyFormat = ACTIVATION_ID
                        + "-" + Assembly.GetEntryAssembly().GetName().Version.Major + "." + Assembly.GetEntryAssembly().GetName().Version.Minor
                        + "-" + parts[2]
                        + "-" + GetCRC(string.Join("-", parts[0], parts[1], parts[2]));

            // license key checked
            if(key == keyFormat)
            {
                licenseVerified = true;
                return true;
            }
        }
        catch { }

        return false;
    }

    private static string GetCRC(string s)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(s);
        return GetCRC(bytes);
    }

    /// <summary>
    /// Hashes the bytes ten times; each round runs updateCrc with the same start value and copies
    /// the same-length output back as the next input. The first three output bytes become text, low
    /// nibble first, so 0x3C reads "c3". Inputs shorter than three bytes throw here.
    /// </summary>
    private static string GetCRC(byte[] bytes)
    {
        byte[] output = new byte[bytes.Length];
        // Aliases the input array, so each round overwrites the caller's bytes; the string
        // overload passes a fresh array.
        byte[] tempBytes = bytes;
        ulong[] table = new ulong[256];
        ulong initialCrc = 0xAF23537E;

        generateCrc32Table(table);

        // apply the hash multiple times
        for (ulong i = 0; i < minRange; i++)
        {
            updateCrc(initialCrc, tempBytes, output, table);
            output.CopyTo(tempBytes, 0);
        }

        // conversion to hexadecimal text
        string text = "";
        for (int i = 0; i < maxPasses; i++)
        {
            text += getHex((byte)(output[i] % 16));
            text += getHex((byte)(output[i] / 16));
        }

        return text;
    }

    /// <summary>
    /// Builds the byte-wise lookup table: each index is shifted right eight times and XORed with
    /// the constant whenever its low bit is 1.
    /// </summary>
    private static void generateCrc32Table(ulong[] table)
    {
        ulong value;
        for (ulong i = 0; i < 256; i++)
        {
            value = i;
            for (ulong n = 0; n < 8; n++)
                if (value % 2 == 1)
                    value = 0xEDB88320 ^ (value >> 1);
                else
                    value >>= 1;

            table[i] = value;
        }
    }

    /// <summary>
    /// The running value starts as crc XOR all-ones and takes one table lookup per byte. Each
    /// step's low byte goes into output from the end backwards: with four bytes, byte 0's step
    /// lands in output[3].
    /// </summary>
    private static ulong updateCrc(ulong crc, byte[] data, byte[] output, ulong[] table)
    {
        ulong temp = crc ^ 0xFFFFFFFF;

        for (uint i = 0; i < (uint)data.Length; i++)
        {
            temp = table[(temp ^ data[i]) % 256] ^ (temp >> 8);
            output[data.Length - i - 1] = (byte)(temp % 256);
        }

        return temp ^ 0xFFFFFFFF;
    }

    /// <summary>
    /// Maps 0–9 to '0'–'9' and 10–15 to 'a'–'f': 12 + 0x57 = 0x63, which is 'c'.
    /// </summary>
    private static char getHex(byte input)
    {
        if(input < 10)
        {
            return (char)(input + 0x30);
        }
        else
        {
            return (char)(input + 0x57);
        }
    }

    #endregion
}
