/*
 * Holds one mail header line as raw "Name: body" text and derives its name, decoded body, leading
 * value and parameters from that text on every read. The internal constructor first joins
 * continued parameter sections (name*0, name*1, and so on) into one parameter. It then decodes
 * charset-tagged "name*=" parameters, so later reads see plain name="value" pairs. Body decodes
 * encoded words through DecodeWords and, for address headers, rebuilds each parsed address with a
 * Unicode host name. Value and Parameters both read Body and split it at ';'. The Value setter
 * keeps the raw parameter tail, while the Body setter replaces the whole body.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Mail;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Briderix.Mail
{
    /// <summary>
    /// HeaderField of the message
    /// </summary>
    public class HeaderField
    {
        /// <summary>
        /// The whole field as "Name: body". Every property reparses it and both setters replace it,
        /// so Name always comes from the text before the first ':'.
        /// </summary>
        internal string rawField;

        /// <summary>
        /// Creates the HeaderField using raw data
        /// </summary>
        /// <param name="e"></param>
        internal HeaderField(string e)
        {
            // A line without ':' has no name and body split, so it is refused here rather than
            // making Name's Substring fail later.
            if (e.IndexOf(':') == -1) { throw new FormatException(string.Format(strings.BadHeader, e)); }
            // Joining and decoding happen once, here. For example, 'Content-Disposition:
            // attachment; filename*0="ab"; filename*1="cd"' is stored as 'Content-Disposition:
            // attachment; filename="abcd"'.
            rawField = NormalizeParameters(e).Trim();
        }
        /// <summary>
        /// Creates the HeaderField using headerName and headerValue
        /// </summary>
        /// <param name="name">HeaderField name</param>
        /// <param name="body">HeaderField value</param>
        public HeaderField(string name, string body)
        {
            // The text is stored as given. A name that holds ':' would make Name end at that inner
            // colon.
            rawField = name + ": " + body;
        }

        /// <summary>
        /// Returns the HeaderField Name
        /// </summary>
        public string Name
        {
            get { return rawField.Substring(0, rawField.IndexOf(':')); }
        }

        /// <summary>
        /// Returns the HeaderField Parameters
        /// </summary>
        public Dictionary<string, string> Parameters
        {
            get
            {
                Dictionary<string, string> dic = new Dictionary<string, string>();
                string s = Body;
                // Each pair ends at "; " or at the end of the text. A key holds no ';' or white
                // space, so the value in front of the first ';' is not part of any key.
                foreach (Match m in Regex.Matches(s, "([^;\\s]*?)=(.*?)(;\\s|\\Z)"))
                {
                    // Double quotes are removed from values. A key that appears twice makes
                    // Dictionary.Add throw, and keys are matched case-sensitively.
                    dic.Add(m.Groups[1].Value, m.Groups[2].Value.Replace("\"", ""));
                }
                return dic;
            }
        }

        /// <summary>
        /// Returns the HeaderField Value
        /// </summary>
        public string Value
        {
            get
            {
                string s = Body;
                // In Subject and Comments a ';' is ordinary text, so the whole decoded body is the
                // value. The test is a prefix match on the raw text, so any name starting with
                // these words counts.
                if (rawField.StartsWith("Subject", StringComparison.OrdinalIgnoreCase) || rawField.StartsWith("Comments", StringComparison.OrdinalIgnoreCase)) return s;
                if (s.Contains(";"))
                {
                    // For example, the body 'text/plain; charset=utf-8' yields 'text/plain'.
                    return s.Substring(0, s.IndexOf(';'));
                }
                return s;
            }
            set
            {
                // The undecoded body is used so that the kept tail goes back unchanged. For
                // example, RawBody 'text/plain; charset=utf-8' set to 'text/html' becomes
                // 'text/html; charset=utf-8'.
                string s = RawBody;
                if (rawField.StartsWith("Subject", StringComparison.OrdinalIgnoreCase) || rawField.StartsWith("Comments", StringComparison.OrdinalIgnoreCase))
                {
                    Body = value;
                    return;
                }
                if (s.Contains(";"))
                {
                    Body = value + s.Substring(s.IndexOf(';'));
                    return;
                }
                Body = value;
            }
        }

        /// <summary>
        /// Converts the HeaderField to a string of name:value format
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Encoded words anywhere in the line, the name included, are decoded for display only,
            // and rawField is left as it is.
            return HeaderField.DecodeWords(rawField);
        }
        private string QuoteIfSpecial(string e)
        {
            // Only text holding a SpecialChars member gets wrapped; the text inside the quotes is
            // not altered.
            if (e.IndexOfAny(SpecialChars) == -1) { return e; }
            return "\"" + e + "\"";
        }
        /// <summary>
        /// Returns the HeaderField Body
        /// </summary>
        public string Body
        {
            get
            {
                // Headers that HeaderStream.IsToBCcCc accepts are parsed as addresses so each one
                // can be rebuilt with a Unicode host.
                if (HeaderStream.IsToBCcCc(Name))
                {
                    string e = RawBody;
                    var m = new MailAddressCollection();
                    try
                    {
                        // Add parses a comma-separated list. If parsing throws, the body comes
                        // back only word-decoded, without address formatting.
                        m.Add(e);
                    }
                    catch
                    {
                        return DecodeWords(e);
                    }
                    string s = "";
                    foreach (var v in m)
                    {
                        var enc = new IdnMapping();
                        string dm;
                        try
                        {
                            // A host that IdnMapping rejects is kept exactly as parsed.
                            dm = enc.GetUnicode(v.Host);
                        }
                        catch (Exception)
                        {
                            dm = v.Host;
                        }
                        string x = "";
                        if (v.DisplayName != null && v.DisplayName.Length > 0)
                        {
                            x = "\"" + v.DisplayName + "\" ";
                        }

                        if (x.Length > 0)
                        {
                            x += "<" + v.User + "@" + dm + ">";
                        }
                        else
                        {
                            x = v.User + "@" + dm;
                        }
                        if (s.Length > 0) { s += ", "; }
                        s += DecodeWords(x);
                    }
                    return s;
                }
                return DecodeWords(RawBody);
            }
            // The value is stored verbatim under the current name, with no encoding and no
            // parameter handling.
            set { rawField = this.Name + ": " + value; }
        }
        internal string RawBody
        {
            get
            {
                int mintIndex = rawField.IndexOf(':');
                // A field ending in ':' yields an empty string rather than an out-of-range
                // Substring.
                if (mintIndex + 1 < rawField.Length)
                    return rawField.Substring(mintIndex + 1).Trim();
                return string.Empty;
            }
        }
        /// <summary>
        /// These characters make QuoteIfSpecial wrap its input in quotes.
        /// </summary>
        static char[] SpecialChars = new char[] { '(', ')', '<', '>', '@', ',', ';', ':', '\\', '"', '.', '[', ']', '=' };
        static bool BytesEqual(byte[] c1, byte[] c2)
        {
            // The result is true only when both arrays have the same length and equal bytes at
            // every index.
            if (c1.Length != c2.Length) return false;
            for (int i = 0; i < c1.Length; i++)
            {
                byte c0 = c1[i];
                byte c3 = c2[i];
                if (c0 != c3) return false;
            }
            return true;
        }
        internal static string DecodeWords(string c)
        {
            if (c == null) return null;
            // The groups are 1 charset, 2 B or Q in any case, and 3 the encoded text. For example,
            // '=?utf-8?Q?a_b?=' gives utf-8, Q and a_b.
            MatchCollection mc = Regex.Matches(c, @"=\?([^\?]+)\?(?i:(b|q))\?([^\?]*)\?=");
            StringBuilder sb = new StringBuilder();
            int lastPos = 0;

            if (mc.Count > 0 && mc[0].Index > lastPos)
            {
                // Text in front of the first encoded word is copied unchanged.
                sb.Append(c.Substring(lastPos, mc[0].Index));
                lastPos = mc[0].Index;
            }

            Encoding encoding = Encoding.ASCII;
            List<byte> bytelist = new List<byte>();

            for (int i = 0; i < mc.Count; i++)
            {
                string bab = c.Substring(lastPos, mc[i].Index - lastPos);
                // Whitespace alone between two encoded words is dropped, so '=?utf-8?Q?a?=
                // =?utf-8?Q?b?=' yields 'ab'. Any other text in between is kept as ASCII bytes.
                bab = bab.Trim(' ', '\t', '\r', '\n');
                if (!string.IsNullOrEmpty(bab)) { bytelist.AddRange(Encoding.ASCII.GetBytes(bab)); }
                lastPos = mc[i].Index + mc[i].Length;
                // Bytes from all the words share one list, which is decoded once after the loop
                // using the charset of the last word.
                encoding = Part.GetEncoding(mc[i].Groups[1].Value);
                try
                {
                    if (mc[i].Groups[2].Value.Equals("b", StringComparison.OrdinalIgnoreCase))
                    {
                        byte[] ll = System.Convert.FromBase64String(mc[i].Groups[3].Value);
                        bytelist.AddRange(ll);
                    }
                    else if (mc[i].Groups[2].Value.Equals("q", StringComparison.OrdinalIgnoreCase))
                    {
                        // In Q text '_' stands for a space, so it is replaced before the text goes
                        // through OmgQuotedPrintable.
                        string temp = mc[i].Groups[3].Value.Replace("_", " ");
                        byte[] t = Encoding.ASCII.GetBytes(temp);
                        byte[] ba = OmgQuotedPrintable(t);
                        bytelist.AddRange(ba);
                    }
                }
                catch
                {
                    // Text that fails to decode, such as bad Base64, is added as its raw ASCII
                    // bytes.
                    bytelist.AddRange(Encoding.ASCII.GetBytes(mc[i].Groups[3].Value));
                }
            }

            sb.Append(encoding.GetString(bytelist.ToArray()));

            // Text after the last word is appended unchanged. When nothing matches, the byte list
            // is empty and the input comes back whole.
            sb.Append(c.Substring(lastPos));

            return sb.ToString();
        }
        /// <summary>
        /// Writes the bytes through a QuotedPrintableStream into a MemoryStream and returns what
        /// the memory stream holds. Flush comes before ToArray so that any output the stream still
        /// holds is included.
        /// </summary>
        static byte[] OmgQuotedPrintable(byte[] input)
        {
            Resource r = new Resource();
            using (MemoryStream i = new MemoryStream())
            {
                QuotedPrintableStream omg = new QuotedPrintableStream(r, i);
                omg.Write(input, 0, input.Length);
                omg.Flush();
                return i.ToArray();
            }
        }
        static string NormalizeParameters(string e)
        {
            // Joining comes first because joined 'name*0*=' sections become a single 'name*='
            // parameter, which DecodeExtendedParameters then decodes.
            e = HeaderField.JoinParameterSections(e);

            return HeaderField.DecodeExtendedParameters(e);
        }
        static string JoinParameterSections(string e)
        {
            try
            {
                if (e.Contains("*0=") || e.Contains("*0*="))
                {
                    string[] ss = e.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    StringBuilder sb = new StringBuilder();
                    List<Match> list = new List<Match>();
                    // The groups are 1 the parameter name, 2 a '*' when the sections carry a
                    // charset, and 3 the value up to a quote. The index is a single digit.
                    Regex task2 = new Regex(@"(\w*)\*\d(\*?)=?""?([^""]*)");
                    foreach (string cha in ss)
                    {
                        Match ddd = task2.Match(cha);
                        if (ddd.Success)
                        {
                            list.Add(ddd);
                        }
                        else
                        {
                            // Pieces that are not sections, such as the leading value, keep their
                            // order and come ahead of every joined parameter.
                            sb.Append(cha + "; ");
                        }
                    }
                    // Sorting by the matched text puts sections of one name next to each other, in
                    // index order.
                    list.Sort(new MatchComparer());
                    string sbHeader = string.Empty;
                    string name = null;
                    string bullShit = null;
                    foreach (Match dddd in list)
                    {
                        // When the name changes, the finished parameter is written quoted and
                        // collection restarts. The '*' of the last section read decides whether it
                        // is written as 'name*'.
                        if (dddd.Groups[1].Value != name && !string.IsNullOrEmpty(name))
                        {
                            sb.Append(name + bullShit + "=\"" + sbHeader + "\"; ");
                            sbHeader = string.Empty;
                            name = null;
                        }
                        sbHeader += dddd.Groups[3].Value;
                        name = dddd.Groups[1].Value;
                        bullShit = dddd.Groups[2].Value;
                    }
                    // The last parameter is written after the loop, with no trailing '; '.
                    sb.Append(name + bullShit + "=\"" + sbHeader + "\"");
                    return sb.ToString(0, sb.Length);
                }
                else { return e; }
            }
            catch
            {
                // Any exception returns the field unchanged.
                return e;
            }
        }
        /// <summary>
        /// Decodes the collected bytes and empties the stream. A chunk of three bytes or fewer
        /// gives an empty string. When bytes 1 and 2 are 36 and 65, 128 is added to each later byte
        /// (wrapping in byte arithmetic) and those bytes are decoded as GB18030. Any other chunk is
        /// decoded whole with code page 50220.
        /// </summary>
        static string DecodeIso2022Chunk(MemoryStream stream)
        {
            byte[] m = stream.ToArray();
            stream.SetLength(0L);
            if (m.Length > 3)
            {
                if (m[1] == 36 && m[2] == 65)
                {
                    for (int p = 3; p < m.Length; p++)
                    {
                        m[p] += 128;
                    }
                    return Encoding.GetEncoding("GB18030").GetString(m, 3, m.Length - 3);
                }
                return Encoding.GetEncoding(50220).GetString(m);
            }
            return string.Empty;
        }
        /// <summary>
        /// The groups are 1 the name before '*', 2 the charset, 3 the language and 4 the escaped
        /// value. For example, "filename*=utf-8''a%20b" gives filename, utf-8, an empty language
        /// and a%20b.
        /// </summary>
        static Regex ExtendedParameterRegex = new Regex(@"([^\*]*)\*=""?(.*)'(.*)'([^""]*)");
        static string DecodeExtendedParameters(string e)
        {
            try
            {
                if (e.Contains("*="))
                {
                    string[] ss = e.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    StringBuilder sb = new StringBuilder();
                    for (int q = 0; q < ss.Length; q++)
                    {
                        string s = ss[q];
                        Match m = ExtendedParameterRegex.Match(s);
                        if (m.Success)
                        {
                            // This charset test is exact and case-sensitive.
                            if (m.Groups[2].Value == "iso-2022-jp")
                            {
                                // '%' escapes are rewritten as '=' escapes for OmgQuotedPrintable,
                                // so 'a%20b' is passed as 'a=20b'.
                                string dddd = m.Groups[4].Value.Replace("%", "=");
                                byte[] ba = OmgQuotedPrintable(Encoding.ASCII.GetBytes(dddd));
                                MemoryStream stream = new MemoryStream();
                                string output = string.Empty;
                                for (int i = 0; i < ba.Length; i++)
                                {
                                    // Each byte 27 closes the chunk collected so far and starts a
                                    // new one. Every chunk after the first therefore begins with
                                    // it, and its next two bytes sit at positions 1 and 2.
                                    if (ba[i] == 27)
                                    {
                                        output += HeaderField.DecodeIso2022Chunk(stream);
                                    }
                                    stream.Write(ba, i, 1);
                                }
                                // The last chunk is decoded after the loop. The result is quoted
                                // and handed to HeaderStream.checkMailHeaderMbcs with UTF-8.
                                output += HeaderField.DecodeIso2022Chunk(stream);
                                output = "\"" + output + "\"";
                                string nn5 = HeaderStream.checkMailHeaderMbcs(output, Encoding.UTF8);
                                // The name is trimmed and written without its '*', since the value
                                // is now decoded.
                                sb.Append(m.Groups[1].Value.Trim() + "=");
                                sb.Append(nn5 + "; ");
                            }
                            else
                            {
                                byte[] ba = OmgQuotedPrintable(Encoding.ASCII.GetBytes(m.Groups[4].Value.Replace("%", "=")));
                                // For other charsets, the encoding is looked up by name and the
                                // bytes are decoded in one step.
                                Encoding encoding = Part.GetEncoding(m.Groups[2].Value.Trim());
                                string infact = encoding.GetString(ba);
                                infact = "\"" + infact + "\"";
                                string nn5 = HeaderStream.checkMailHeaderMbcs(infact, encoding);
                                sb.Append(m.Groups[1].Value.Trim() + "=");
                                sb.Append(nn5 + "; ");
                            }
                        }
                        else
                        {
                            sb.Append(s + "; ");
                        }
                    }
                    // Drops the "; " appended after the last piece.
                    return sb.ToString(0, sb.Length - 2);
                }
                else { return e; }
            }
            catch
            {
                return e;
            }
        }
        static string GetTrimmedString(Encoding wd, byte[] bab)
        {
            // Trailing NUL characters left by the decoding are removed.
            return wd.GetString(bab).TrimEnd(new char[] { '\0' });
        }
        internal class MatchComparer : IComparer<Match>
        {
            public int Compare(Match x, Match y)
            {
                // Compares the whole matched text with culture-sensitive rules, which puts
                // 'name*0' before 'name*1'.
                return string.Compare(x.ToString(), y.ToString());
            }
        }
    }
}
