using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using AlbeVex;

namespace EAExchDomainKeysLib
{
    /// <summary>
    /// Signs a message for the domains listed in EAExchDomainKeys.conf beside this assembly: a
    /// DomainKeys signature (RFC 4870, nofws) and, where the domain asks for it, a DKIM signature
    /// (RFC 6376, relaxed/relaxed). CanBeSign picks the domain, BeginSign takes the header, and the
    /// last call of each body hash makes its signature header.
    /// </summary>
    public class SignerClass
    {
        /// <summary>
        /// The fields signed when present. Received and X- fields are left out: Exchange removes its
        /// own X-MS-Exchange-Organization fields when the mail leaves the organisation.
        /// </summary>
        private static readonly string[] s_signedFields = new string[] { "From", "Sender", "Reply-To",
            "Subject", "Date", "Message-ID", "To", "Cc", "MIME-Version", "Content-Type",
            "Content-Transfer-Encoding", "In-Reply-To", "References" };

        private string m_domain;
        private string m_selector;
        private int m_dkim;
        private RSA m_key;
        // Each header field with its continuation lines and CRLF, and its name.
        private ArrayList m_fields;
        private ArrayList m_fieldNames;
        // The signed names, each once, in the order of first appearance; null until BeginSign.
        private ArrayList m_names;
        private MemoryStream m_dkBody;
        private MemoryStream m_dkimBody;
        private string m_dkHeader = "";
        private string m_dkmHeader = "";

        /// <summary>
        /// The DomainKey-Signature header line, once HashDKBody has had its last call.
        /// </summary>
        public string DKHeader
        {
            get
            {
                return m_dkHeader;
            }
        }

        /// <summary>
        /// The DKIM-Signature header line, once HashDKIMBody has had its last call.
        /// </summary>
        public string DKMHeader
        {
            get
            {
                return m_dkmHeader;
            }
        }

        /// <summary>
        /// 1 when the domain is to be signed with DKIM as well as DomainKeys.
        /// </summary>
        public int DKIMSupport
        {
            get
            {
                return m_dkim;
            }
        }

        /// <summary>
        /// Reads the settings file, whose lines are "domain selector keyfile dkim", and loads the
        /// domain's key. Returns 0 when the domain has no line or its key does not load.
        /// </summary>
        public int CanBeSign(string domain)
        {
            m_key = null;
            try
            {
                string folder = Path.GetDirectoryName(typeof(SignerClass).Assembly.Location);
                string[] lines = File.ReadAllLines(Path.Combine(folder, "EAExchDomainKeys.conf"));
                for (int i = 0; i < lines.Length; ++i)
                {
                    string line = lines[i].Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                        continue;
                    string[] parts = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (string.Compare(parts[0], domain, true, CultureInfo.InvariantCulture) != 0)
                        continue;
                    RSA key = RSA.Create();
                    key.ImportFromPem(File.ReadAllText(Path.Combine(folder, parts[2])));
                    m_domain = parts[0];
                    m_selector = parts[1];
                    m_dkim = int.Parse(parts[3], CultureInfo.InvariantCulture);
                    m_key = key;
                    return 1;
                }
            }
            catch
            { }
            return 0;
        }

        /// <summary>
        /// Takes the header block (a byte[], every line ending with CRLF, without the blank line)
        /// and picks the fields to sign. Returns 0 on success.
        /// </summary>
        public int BeginSign(object header)
        {
            m_names = null;
            m_dkHeader = "";
            m_dkmHeader = "";
            if (m_key == null)
                return 1;

            ArrayList names = new ArrayList();
            bool hasFrom = false;
            m_fields = new ArrayList();
            m_fieldNames = new ArrayList();
            BufferPtr ptr = (byte[])header;
            while (ptr.NotEof)
            {
                // A field runs on over its continuation lines, which start with a space or a tab.
                BufferPtr next = ptr.IndexOfEndCRLF();
                while (next != null && (next.V == (byte)' ' || next.V == (byte)'\t'))
                    next = next.IndexOfEndCRLF();
                int length = ptr.Length;
                if (next != null)
                    length = next - ptr;
                byte[] field = new byte[length];
                Buffer.BlockCopy(ptr.Buffer, ptr.Index, field, 0, length);
                ptr = ptr.Offset(length);

                string name = "";
                BufferPtr colon = ((BufferPtr)field).IndexOf(':');
                if (colon != null)
                    name = ((BufferPtr)field).ToString(colon.Index).Trim();
                m_fields.Add(field);
                m_fieldNames.Add(name);
                if (IndexOfName(s_signedFields, name) != -1 && IndexOfName(names, name) == -1)
                    names.Add(name);
                if (string.Compare(name, "From", true, CultureInfo.InvariantCulture) == 0)
                    hasFrom = true;
            }
            if (!hasFrom)
                return 1;

            m_names = names;
            m_dkBody = new MemoryStream();
            m_dkimBody = new MemoryStream();
            return 0;
        }

        /// <summary>
        /// Gathers the DomainKeys body, which starts with the CRLF of the blank line. On the last
        /// call, signs the nofws form of every instance of the signed fields, grouped by name, and
        /// of the body.
        /// </summary>
        public int HashDKBody(object body, int last)
        {
            if (m_names == null)
                return 1;
            byte[] data = (byte[])body;
            m_dkBody.Write(data, 0, data.Length);
            if (last == 0)
                return 0;

            StdString text = new StdString();
            for (int i = 0; i < m_names.Count; ++i)
            {
                for (int j = 0; j < m_fields.Count; ++j)
                {
                    if (string.Compare((string)m_fieldNames[j], (string)m_names[i], true, CultureInfo.InvariantCulture) != 0)
                        continue;
                    byte[] field = (byte[])m_fields[j];
                    for (int k = 0; k < field.Length; ++k)
                    {
                        if (field[k] != ' ' && field[k] != '\t' && field[k] != '\r' && field[k] != '\n')
                            text.append(field[k]);
                    }
                    text.append("\r\n");
                }
            }

            // The body loses its spaces and tabs, and every CR or LF that is not part of a CRLF.
            StdString canonBody = new StdString();
            bool cr = false;
            data = m_dkBody.ToArray();
            for (int i = 0; i < data.Length; ++i)
            {
                byte v = data[i];
                if (v == ' ' || v == '\t')
                    continue;
                if (v == '\n' && cr)
                    canonBody.append("\r\n");
                else if (v != '\r' && v != '\n')
                    canonBody.append(v);
                cr = (v == '\r');
            }
            TrimEmptyLines(canonBody);
            text.append(canonBody.ToString());

            byte[] signature = m_key.SignData(GetBytes(text), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            m_dkHeader = "DomainKey-Signature: a=rsa-sha1; c=nofws; d=" + m_domain + "; s=" + m_selector
                + "; q=dns;\r\n\th=" + JoinNames() + ";\r\n\tb=" + Convert.ToBase64String(signature) + "\r\n";
            return 0;
        }

        /// <summary>
        /// Gathers the DKIM body, which starts after the blank line. On the last call, signs the
        /// relaxed form of the last instance of each signed field, then the DKIM-Signature field
        /// itself with an empty b= tag.
        /// </summary>
        public int HashDKIMBody(object body, int last)
        {
            if (m_names == null)
                return 1;
            byte[] data = (byte[])body;
            m_dkimBody.Write(data, 0, data.Length);
            if (last == 0)
                return 0;

            // Runs of spaces and tabs become one space, and are dropped at the end of a line.
            StdString canonBody = new StdString();
            bool space = false;
            data = m_dkimBody.ToArray();
            for (int i = 0; i < data.Length; ++i)
            {
                byte v = data[i];
                if (v == ' ' || v == '\t')
                {
                    space = true;
                    continue;
                }
                if (space && !(v == '\r' && i + 1 < data.Length && data[i + 1] == '\n'))
                    canonBody.append(' ');
                space = false;
                canonBody.append(v);
            }
            TrimEmptyLines(canonBody);
            if (canonBody.size() > 0 && !canonBody.ToString().EndsWith("\r\n"))
                canonBody.append("\r\n");
            string bodyHash = Convert.ToBase64String(SHA256.HashData(GetBytes(canonBody)));

            StdString text = new StdString();
            for (int i = 0; i < m_names.Count; ++i)
            {
                int lastIndex = -1;
                for (int j = 0; j < m_fields.Count; ++j)
                {
                    if (string.Compare((string)m_fieldNames[j], (string)m_names[i], true, CultureInfo.InvariantCulture) == 0)
                        lastIndex = j;
                }
                AppendRelaxed(text, (byte[])m_fields[lastIndex]);
            }
            string header = "DKIM-Signature: v=1; a=rsa-sha256; c=relaxed/relaxed; d=" + m_domain + "; s="
                + m_selector + ";\r\n\th=" + JoinNames() + ";\r\n\tbh=" + bodyHash + ";\r\n\tb=";
            AppendRelaxed(text, Encoding.ASCII.GetBytes(header));
            text.erase(text.size() - 2, 2);

            byte[] signature = m_key.SignData(GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            m_dkmHeader = header + Convert.ToBase64String(signature) + "\r\n";
            return 0;
        }

        /// <summary>
        /// Appends the relaxed form of a field: the name in lower case, a colon, the unfolded value
        /// with each run of spaces and tabs made one space and none at either end, then CRLF.
        /// </summary>
        private static void AppendRelaxed(StdString text, byte[] field)
        {
            BufferPtr colon = ((BufferPtr)field).IndexOf(':');
            text.append(((BufferPtr)field).ToString(colon.Index).Trim().ToLowerInvariant());
            text.append(':');
            bool space = false;
            bool started = false;
            for (int i = colon.Index + 1; i < field.Length; ++i)
            {
                byte v = field[i];
                if (v == '\r' || v == '\n')
                    continue;
                if (v == ' ' || v == '\t')
                {
                    space = true;
                    continue;
                }
                if (space && started)
                    text.append(' ');
                space = false;
                started = true;
                text.append(v);
            }
            text.append("\r\n");
        }

        /// <summary>
        /// Drops the empty lines at the end of a canonical body, so that a body of nothing but empty
        /// lines becomes empty.
        /// </summary>
        private static void TrimEmptyLines(StdString body)
        {
            while (body.size() >= 4 && body.substring(body.size() - 4) == "\r\n\r\n")
                body.erase(body.size() - 2, 2);
            if (body.ToString() == "\r\n")
                body.erase();
        }

        private static int IndexOfName(IList names, string name)
        {
            for (int i = 0; i < names.Count; ++i)
            {
                if (string.Compare((string)names[i], name, true, CultureInfo.InvariantCulture) == 0)
                    return i;
            }
            return -1;
        }

        private string JoinNames()
        {
            return string.Join(":", (string[])m_names.ToArray(typeof(string)));
        }

        /// <summary>
        /// StdString holds one char a byte, so Latin-1 gives the bytes back.
        /// </summary>
        private static byte[] GetBytes(StdString text)
        {
            return Encoding.Latin1.GetBytes(text.ToString());
        }
    }
}
