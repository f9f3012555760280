/*
 * Signs outgoing Exchange mail with DomainKeys and, where the signing library supports it, DKIM
 * headers, as a routing agent run on each categorized message. The factory gives Exchange a new
 * DKSigner, whose constructor subscribes to the categorized-message event. The handler skips
 * system, oversized and TNEF messages and those whose sender domain has no signing config.
 * Otherwise it reads the whole MIME stream, splits it at the blank line after the header, feeds
 * header and body to the external signer, and writes the signature headers followed by the
 * original bytes back as the message content. Each handler run builds one log entry and appends it
 * to a file beside the assembly; BufferPtr supplies the byte-cursor searches used for the split.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Diagnostics;
using System.Globalization;
using System.IO;

using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data;
using Microsoft.Exchange.Data.ContentTypes;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport.Email;

namespace AlbeVex
{
    /// <summary>
    /// Exchange calls CreateAgent to get an agent; each call here returns a new DKSigner, so no
    /// state is shared between agents.
    /// </summary>
    public sealed class DKSignerFactory : RoutingAgentFactory
    {
        public override RoutingAgent CreateAgent(SmtpServer server)
        {
            return new DKSigner();
        }
    }

    /// <summary>
    /// Exchange Message Signer.
    /// </summary>
    public class DKSigner : RoutingAgent
    {
        /// <summary>
        /// Every instance subscribes its own handler, so each agent the factory creates signs the
        /// messages it is handed.
        /// </summary>
        public DKSigner()
        {
            // Register event handler.
            OnCategorizedMessage +=
                new CategorizedMessageEventHandler(OnCategorizedMessageEvent);
        }

        /// <summary>
        /// Appends the entry to EAExchDomainKeys.log beside this assembly. A log that cannot be
        /// opened is skipped.
        /// </summary>
        public void WriteLog(string s)
        {
            try
            {
                string folder = Path.GetDirectoryName(typeof(DKSigner).Assembly.Location);
                // FileMode.Append creates the log if it is absent and writes at its end;
                // FileShare.ReadWrite lets other agent instances open the same file at the same
                // time.
                FileStream fs = new FileStream(Path.Combine(folder, "EAExchDomainKeys.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                WriteLog(fs, s);
                // The inner WriteLog swallows write errors itself, so Close still runs after a
                // failed write.
                fs.Close();
            }
            catch
            { }
        }

        /// <summary>
        /// Accumulates one log entry in logS and writes it exactly once on every exit path, whether
        /// a check stops the run, signing succeeds or an exception is caught. Steps must run in
        /// order: BeginSign with the header, then HashDKBody, then read DKHeader, and only then the
        /// optional DKIM hash and DKMHeader.
        /// </summary>
        public void OnCategorizedMessageEvent(CategorizedMessageEventSource source, QueuedMessageEventArgs e)
        {
            // A fixed culture keeps the timestamp layout stable, since ':' in a custom format is
            // replaced by the culture's time separator.
            CultureInfo ci = new CultureInfo("en-US");
            DateTime dt = DateTime.Now;
            string logS = "\r\n\r\n";
            logS += dt.ToString("yyyy-MM-dd HH:mm:ss", ci);
            logS += "\r\n";
            logS += "GetMessage\r\n";
            try
            {
                // If this is a system message, don't waste our time.
                if (e.MailItem.Message.IsSystemMessage)
                {
                    logS += "Is System Message\r\nQuit\r\n";
                    WriteLog(logS);
                    return;
                }

                // Check the email message length.
                if (e.MailItem.MimeStreamLength > 36700160)
                {
                    logS += "Big Message\r\nQuit\r\n";
                    WriteLog(logS);
                    return;
                }

                // MAPI encapsulated in MIME part, don't sign
                if (e.MailItem.Message.TnefPart != null)
                {
                    logS += "MAPI Message\r\nQuit\r\n";
                    WriteLog(logS);
                    return;
                }

                EmailRecipient senderMsg = e.MailItem.Message.Sender;
                string sender = senderMsg.SmtpAddress.Trim(" \t\r\n<>".ToCharArray());
                // Stays empty when the address has no '@', and the empty string is still passed to
                // CanBeSign.
                string domain = "";
                int indexOfAt = sender.IndexOf('@');
                logS += string.Format("Sender: {0}\r\n", sender);
                if (indexOfAt != -1)
                {
                    domain = sender.Substring(indexOfAt + 1);
                    logS += string.Format("Domain: {0}\r\n", domain);
                }
                EAExchDomainKeysLib.SignerClass signer = new EAExchDomainKeysLib.SignerClass();
                // A zero result means the library has no signing config for this domain.
                if (signer.CanBeSign(domain) == 0)
                {
                    logS += string.Format("No config found for Domain: {0}\r\nQuit\r\n", domain);
                    WriteLog(logS);
                    return;
                }
                // The full raw MIME content; the same array is later written back unchanged after
                // the signature headers.
                byte[] data = _GetMailContent(e.MailItem, false);
                if (data == null)
                {
                    logS += "Failed to get message data\r\nQuit\r\n";
                    WriteLog(logS);
                    return;
                }
                BufferPtr p1 = data;
                // Finds the start of the blank line that ends the header; null means the message
                // has no blank line and is not signed.
                BufferPtr h1 = p1.IndexOfMidDCRLF();
                int headerLength = data.Length;
                if (h1 != null)
                    headerLength = h1 - p1;
                else
                {
                    logS += "Failed to get message header\r\nQuit\r\n";
                    WriteLog(logS);
                    return;
                }
                // headerLength is the header including its final line ending but not the blank
                // line. For example, with "A: b\r\n\r\nbody", headerLength is 6.
                byte[] headerBuffer = new byte[headerLength];
                Buffer.BlockCopy(data, 0, headerBuffer, 0, headerLength);

                // The signer expects the header before any body hashing; a nonzero return is
                // treated as failure.
                int hr = signer.BeginSign(headerBuffer);
                if (hr != 0)
                {
                    logS += "Failed to BeginSign\r\nQuit\r\n";
                    WriteLog(logS);
                    return;
                }

                byte[] bodyBuffer = null;
                // The DomainKeys body starts at the blank line itself; with "A: b\r\n\r\nbody" it
                // is "\r\nbody". An empty remainder is replaced by a single CRLF.
                if (data.Length > headerLength)
                {
                    bodyBuffer = new byte[data.Length - headerLength];
                    Buffer.BlockCopy(data, headerLength, bodyBuffer, 0, bodyBuffer.Length);
                }
                else
                {
                    bodyBuffer = new byte[2];
                    bodyBuffer[0] = (byte)'\r';
                    bodyBuffer[1] = (byte)'\n';
                }
                hr = signer.HashDKBody(bodyBuffer, 1);
                if (hr != 0)
                {
                    logS += "Failed to HashDKBody\r\nQuit\r\n";
                    WriteLog(logS);
                    return;
                }
                // The DomainKeys header text is read only after the body has been hashed.
                string DKSignStr = signer.DKHeader;
                string signStr = DKSignStr;
                if (signer.DKIMSupport > 0)
                {
                    // The DKIM body skips the two bytes of the blank line, so with "A:
                    // b\r\n\r\nbody" it is "body"; when nothing follows, a single CRLF is hashed
                    // instead.
                    if (data.Length > headerLength + 2)
                    {
                        bodyBuffer = new byte[data.Length - (headerLength + 2)];
                        Buffer.BlockCopy(data, headerLength + 2, bodyBuffer, 0, bodyBuffer.Length);
                    }
                    else
                    {
                        bodyBuffer = new byte[2];
                        bodyBuffer[0] = (byte)'\r';
                        bodyBuffer[1] = (byte)'\n';
                    }
                    hr = signer.HashDKIMBody(bodyBuffer, 1);
                    if (hr != 0)
                    {
                        logS += "Failed to HashDKIMBody\r\nQuit\r\n";
                        WriteLog(logS);
                        return;
                    }
                    string DKIMSignStr = signer.DKMHeader;
                    // When a DKIM header is produced it is placed before the DomainKeys header; an
                    // empty DKIM header leaves only the DomainKeys header.
                    if (DKIMSignStr.Length > 0)
                    {
                        signStr = DKIMSignStr;
                        signStr += DKSignStr;
                    }
                }
                // Writes the new message content: the signature headers first, then every original
                // byte, so the original header and body are untouched.
                Stream stream = e.MailItem.GetMimeWriteStream();
                // The signature header text is converted as ASCII.
                byte[] outStr = Encoding.ASCII.GetBytes(signStr);
                stream.Write(outStr, 0, outStr.Length);
                stream.Write(data, 0, data.Length);
                stream.Close();
                logS += "Signed\r\nQuit\r\n";
                WriteLog(logS);
            }
            catch (Exception ex)
            {
                // The exception is logged with its stack trace and not rethrown.
                logS += string.Format("Exception {0}\r\n{1}\r\nQuit\r\n", ex.Message, ex.StackTrace);
                WriteLog(logS);
            }
        }

        /// <summary>
        /// The lock serializes writes made through this instance; encoding or write errors are
        /// swallowed so logging cannot stop the handler.
        /// </summary>
        private void WriteLog(Stream fs, String s)
        {
            lock (this)
            {
                try
                {
                    byte[] buffer = Encoding.Default.GetBytes(s);
                    fs.Write(buffer, 0, buffer.Length);
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Reads the MIME stream into an array sized from MimeStreamLength. The loop is needed
        /// because Read may return fewer bytes than asked; it stops when the array is full or the
        /// stream ends, leaving any unfilled tail as zeros.
        /// </summary>
        private byte[] _GetMailContent(MailItem item, bool convertTNEF)
        {
            Stream s = item.GetMimeReadStream();

            byte[] data = new byte[item.MimeStreamLength];
            int offset = 0;
            int read;
            while (offset < data.Length && (read = s.Read(data, offset, data.Length - offset)) > 0)
                offset += read;
            s.Close();
            return data;
        }
    }

    /// <summary>
    /// A StringBuilder wrapper with find, rfind, erase, insert and substr members that work on
    /// characters; byte overloads map each byte to the char with the same code.
    /// </summary>
    class StdString
    {
        protected StringBuilder _s = new StringBuilder();
        public StdString()
        {
        }
        /// <summary>
        /// Scans forward and returns the first index holding v, or -1 when absent or the text is
        /// empty.
        /// </summary>
        public int find(char v)
        {
            int result = -1;
            int size = _s.Length;
            for (int i = 0; i < size; ++i)
            {
                if (v == _s[i])
                {
                    result = i;
                    break;
                }
            }
            return result;
        }
        public int find(byte v)
        {
            return find(Convert.ToChar(v));
        }
        /// <summary>
        /// Scans from the end and returns the last index holding v, or -1.
        /// </summary>
        public int rfind(char v)
        {
            int result = -1;
            int size = _s.Length;
            for (int i = size - 1; i >= 0; --i)
            {
                if (v == _s[i])
                {
                    result = i;
                    break;
                }
            }
            return result;
        }
        public int rfind(byte v)
        {
            return rfind(Convert.ToChar(v));
        }
        public int size()
        {
            return _s.Length;
        }
        /// <summary>
        /// Clears all text while the builder itself is reused.
        /// </summary>
        public void erase()
        {
            _s.Remove(0, _s.Length);
        }
        public void erase(int index, int size)
        {
            _s.Remove(index, size);
        }
        public void insert(int index, string v)
        {
            _s.Insert(index, v);
        }
        public void insert(int index, char v)
        {
            _s.Insert(index, v);
        }
        public void insert(int index, byte v)
        {
            _s.Insert(index, Convert.ToChar(v));
        }
        public void reserve(int size)
        {
            _s.EnsureCapacity(size);
        }
        /// <summary>
        /// Returns a new StdString; this one is not changed.
        /// </summary>
        public StdString substr(int startIndex, int size)
        {
            StdString result = new StdString();
            result.append(substring(startIndex, size));
            return result;
        }
        public StdString substr(int startIndex)
        {
            StdString result = new StdString();
            result.append(substring(startIndex));
            return result;
        }
        public string substring(int startIndex, int size)
        {
            return _s.ToString(startIndex, size);
        }
        public string substring(int startIndex)
        {
            // Takes everything from startIndex to the end.
            return _s.ToString(startIndex, _s.Length - startIndex);
        }
        public void append(string v)
        {
            _s.Append(v);
        }
        public void append(string v, int startIndex, int size)
        {
            _s.Append(v.Substring(startIndex, size));
        }
        public void append(char v)
        {
            _s.Append(v);
        }
        public void append(byte v)
        {
            _s.Append(Convert.ToChar(v));
        }
        public char getChar(int index)
        {
            return _s[index];
        }
        /// <summary>
        /// Convert.ToByte throws OverflowException for a char above 255, such as one inserted
        /// through a string overload.
        /// </summary>
        public byte getByte(int index)
        {
            char v = _s[index];
            return Convert.ToByte(v);
        }
        public override string ToString()
        {
            return _s.ToString();
        }
    }
    /// <summary>
    /// A byte-array cursor: a shared array plus an index that moves through it, used for header and
    /// line-ending searches.
    /// </summary>
    class BufferPtr
    {
        /// <summary>
        /// Starts at 0 for every new pointer made by the conversions.
        /// </summary>
        int m_index;
        byte[] m_buffer;
        public BufferPtr()
        {
        }

        public byte[] Buffer
        {
            get
            {
                return m_buffer;
            }
        }

        public string StrValue
        {
            get
            {
                return ToString();
            }
        }

        /// <summary>
        /// Wraps the given array itself rather than a copy, so pointers and the caller see the same
        /// bytes.
        /// </summary>
        public static implicit operator BufferPtr(byte[] buffer)
        {
            BufferPtr ptr = new BufferPtr();
            ptr.m_buffer = buffer;
            return ptr;
        }
        public static implicit operator BufferPtr(string buffer)
        {
            BufferPtr ptr = new BufferPtr();
            // The string is turned into bytes with Encoding.Default before wrapping.
            ptr.m_buffer = Encoding.Default.GetBytes(buffer);
            return ptr;
        }
        public bool Eof
        {
            get
            {
                // True at or past the end; V and IV read as 0 exactly at the end.
                return m_index >= m_buffer.Length;
            }
        }
        public bool NotEof
        {
            get
            {
                return m_index < m_buffer.Length;
            }
        }
        public int Index
        {
            get
            {
                return m_index;
            }
        }

        /// <summary>
        /// byte value.
        /// </summary>
        public byte V
        {
            get
            {
                // Returns 0 only when the index equals the length; an index past the end throws
                // IndexOutOfRangeException.
                if(m_index == m_buffer.Length)
                    return 0;
                return m_buffer[m_index];
            }
        }

        /// <summary>
        /// Writes into the shared array, so every pointer over it sees the change.
        /// </summary>
        protected internal void SetByte(byte v)
        {
            m_buffer[m_index] = v;
        }

        /// <summary>
        /// Lower case char byte value.
        /// </summary>
        public byte IV
        {
            get
            {
                if (m_index == m_buffer.Length)
                    return 0;
                byte v = m_buffer[m_index];
                // Lower-cases ASCII letters only: 'A' (65) plus 32 gives 'a' (97); other bytes
                // pass through.
                if (v >= (byte)'A' && v <= (byte)'Z')
                    v += 32;
                return v;
            }
        }

        public bool IsNull()
        {
            return m_buffer == null;
        }

        #region Operators

        public static bool operator >(BufferPtr p1, BufferPtr p2)
        {
            // Ordering needs both pointers on the same array instance, since array Equals compares
            // references; otherwise ArgumentException is thrown.
            if (!p1.m_buffer.Equals(p2.m_buffer))
                throw new ArgumentException();

            return p1.m_index > p2.m_index;
        }
        public static bool operator >=(BufferPtr p1, BufferPtr p2)
        {
            if (!p1.m_buffer.Equals(p2.m_buffer))
                throw new ArgumentException();

            return p1.m_index >= p2.m_index;
        }
        public static bool operator <(BufferPtr p1, BufferPtr p2)
        {
            if (!p1.m_buffer.Equals(p2.m_buffer))
                throw new ArgumentException();

            return p1.m_index < p2.m_index;
        }
        public static bool operator <=(BufferPtr p1, BufferPtr p2)
        {
            if (!p1.m_buffer.Equals(p2.m_buffer))
                throw new ArgumentException();

            return p1.m_index <= p2.m_index;
        }

        public byte GetByte()
        {
            if (m_index == m_buffer.Length)
                return 0;
            return m_buffer[m_index];
        }
        public byte GetByte(int offset)
        {
            // Returns 0 only when the offset lands exactly on the end; further out it throws.
            if (m_index + offset == m_buffer.Length)
                return 0;
            return m_buffer[m_index + offset];
        }

        /// <summary>
        /// Moves this object's own index, so every reference to the pointer sees the move; callers
        /// take Copy first when the original must stay put.
        /// </summary>
        public static BufferPtr operator ++(BufferPtr ptr)
        {
            ptr.m_index++;
            return ptr;
        }
        /// <summary>
        /// Also changes ptr in place and returns it; Offset gives a new pointer instead.
        /// </summary>
        public static BufferPtr operator +(BufferPtr ptr, int offset)
        {
            ptr.m_index += offset;
            return ptr;
        }
        public static BufferPtr operator --(BufferPtr ptr)
        {
            ptr.m_index--;
            return ptr;
        }
        /// <summary>
        /// Returns the index difference without checking that both pointers share an array; with p1
        /// at 0 and p2 at 6, p2 - p1 is 6.
        /// </summary>
        public static int operator -(BufferPtr p1, BufferPtr p2)
        {
            return p1.m_index - p2.m_index;
        }
        #endregion
        /// <summary>
        /// A new pointer over the same array; this one does not move.
        /// </summary>
        public BufferPtr Offset(int offset)
        {
            BufferPtr ptr = new BufferPtr();
            ptr.m_buffer = m_buffer;
            ptr.m_index = m_index + offset;
            return ptr;
        }

        public BufferPtr Copy()
        {
            BufferPtr ptr = new BufferPtr();
            ptr.m_buffer = m_buffer;
            ptr.m_index = m_index;
            return ptr;
        }


        /// <summary>
        /// The count of bytes from the cursor to the end, not the array size.
        /// </summary>
        public int Length
        {
            get
            {
                return (m_buffer.Length - m_index);
            }
        }

        public BufferPtr IndexOf(char v)
        {
            return IndexOf(Convert.ToByte(v));
        }


        public BufferPtr LastIndexOf(char v)
        {
            return LastIndexOf(Convert.ToByte(v));
        }

        /// <summary>
        /// Searches backwards from the end down to the current position, inclusive. This cursor is
        /// not moved.
        /// </summary>
        public BufferPtr LastIndexOf(byte v)
        {
            BufferPtr ptr = null;

            int size = m_buffer.Length;
            for (int i = size - 1; i >= m_index; --i)
            {
                if (m_buffer[i] == v)
                {
                    ptr = new BufferPtr();
                    ptr.m_index = i;
                    ptr.m_buffer = m_buffer;
                    break;
                }
            }

            return ptr;
        }

        /// <summary>
        /// Search from current position.
        /// </summary>
        /// <param name="v">Search value.</param>
        /// <returns>If OK, pointer of the matching position, otherwise null.</returns>
        public BufferPtr IndexOf(byte v)
        {
            BufferPtr ptr = null;

            int size = m_buffer.Length;
            for (int i = m_index; i < size; ++i)
            {
                if (m_buffer[i] == v)
                {
                    ptr = new BufferPtr();
                    ptr.m_index = i;
                    ptr.m_buffer = m_buffer;
                    break;
                }
            }

            return ptr;
        }

        /// <summary>
        /// Search from current position.
        /// </summary>
        /// <param name="v">Search chars, null is not allow.</param>
        /// <returns>If OK, pointer of the matching position, otherwise null.</returns>
        public BufferPtr IndexOfAny(byte[] v)
        {
            // Returns the first position from the cursor whose byte matches any byte of v, or
            // null.
            BufferPtr ptr = null;

            int size1 = m_buffer.Length;
            int size2 = v.Length;
            for (int i = m_index; i < size1; ++i)
            {
                byte b = m_buffer[i];
                for (int j = 0; j < size2; ++j)
                {
                    if (b == v[j])
                    {
                        ptr = new BufferPtr();
                        ptr.m_index = i;
                        ptr.m_buffer = m_buffer;
                        return ptr;
                    }
                }
            }
            return ptr;
        }

        public BufferPtr IndexOfAny(string v)
        {
            byte[] v2 = Encoding.Default.GetBytes(v);
            return IndexOfAny(v2);
        }
        /// <summary>
        /// Returns the position just after the first line ending, taking CRLF, lone CR or lone LF:
        /// "ab\r\ncd" gives 4 and "ab\ncd" gives 3.
        /// </summary>
        public BufferPtr IndexOfEndCRLF()
        {
            BufferPtr ptr = IndexOfAny("\r\n");
            if (ptr == null)
                return null;
            if (ptr.V == 13)
            {
                ++ptr;
                if (ptr.V == 10) ++ptr;
            }
            else ++ptr;

            return ptr;
        }
        public BufferPtr IndexOfCRLF()
        {
            BufferPtr ptr = IndexOfAny("\r\n");

            return ptr;
        }

        /// <summary>
        /// Steps over one line ending after another until the next byte starts another line ending,
        /// and returns that spot, the start of the blank line. With "A: b\r\n\r\nbody" the first
        /// ending at 4 is passed to 6, where a CR follows, so 6 is returned. Reaching the end makes
        /// V read 0, the next search finds nothing, and null is returned.
        /// </summary>
        public BufferPtr IndexOfMidDCRLF()
        {
            BufferPtr ptr = Copy();

            do
            {
                ptr = ptr.IndexOfCRLF();
                if (ptr == null)
                    break;
                if (ptr.V == 13)
                {
                    ++ptr;
                    if (ptr.V == 10) ++ptr;
                }
                else ++ptr;
            } while (ptr.V != 13 && ptr.V != 10);

            return ptr;
        }

        /// <summary>
        /// Same walk as IndexOfMidDCRLF, then also steps over the blank line's own ending: "A:
        /// b\r\n\r\nbody" gives 8, where the body starts.
        /// </summary>
        public BufferPtr IndexOfEndDCRLF()
        {
            BufferPtr ptr = Copy();

            do
            {
                ptr = ptr.IndexOfCRLF();
                if (ptr == null)
                    return null;
                if (ptr.V == 13)
                {
                    ++ptr;
                    if (ptr.V == 10) ++ptr;
                }
                else ++ptr;
            } while (ptr.V != 13 && ptr.V != 10);
            if (ptr.V == 13)
            {
                ++ptr;
                if (ptr.V == 10) ++ptr;
            }
            else ++ptr;
            return ptr;
        }

        /// <summary>
        /// Returns the start of the line ending that precedes the blank line, kept in ptr2 on each
        /// pass: "A: b\r\n\r\nbody" gives 4.
        /// </summary>
        public BufferPtr IndexOfDCRLF()
        {
            BufferPtr ptr = Copy();
            BufferPtr ptr2;

            do
            {
                ptr = ptr.IndexOfCRLF();
                if (ptr == null)
                    return null;
                ptr2 = ptr.Copy();
                if (ptr.V == 13)
                {
                    ++ptr;
                    if (ptr.V == 10) ++ptr;
                }
                else ++ptr;
            } while (ptr.V != 13 && ptr.V != 10);

            return ptr2;
        }

        /// <summary>
        /// Compare two buffer string for equal.
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="s"></param>
        /// <returns></returns>
        public static int strcmp(BufferPtr p1, string s)
        {
            BufferPtr p2 = Encoding.Default.GetBytes(s);
            return strcmp(p1, p2);
        }

        /// <summary>
        /// Compare two buffer string for equal.
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <returns></returns>
        public static int strcmp(BufferPtr p1, BufferPtr p2)
        {
            // Walks copies so the callers' pointers stay put. Returns 0 when equal, 1 when p1
            // sorts first or is shorter, -1 when p1 sorts after or is longer: "ab" against "ac"
            // gives 1.
            BufferPtr t1 = p1.Copy();
            BufferPtr t2 = p2.Copy();

            for (; t1.V == t2.V && t1.NotEof; t1++, t2++)
            { }

            if (t1.V == t2.V && t1.Eof)
                return 0;

            if (t1.NotEof && t2.Eof)
                return -1;
            if (t2.NotEof && t1.Eof)
                return 1;

            // t1.V != t2.V 
            if (t1.V <= t2.V)
                return 1;

            return -1;
        }
        /// <summary>
        /// Compare two buffer string for equal, case insensitive.
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="s"></param>
        /// <returns></returns>
        public static int stricmp(BufferPtr p1, string s)
        {
            BufferPtr p2 = Encoding.Default.GetBytes(s);
            return stricmp(p1, p2);
        }

        /// <summary>
        /// Compare two buffer string for equal, case insensitive.
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <returns></returns>
        public static int stricmp(BufferPtr p1, BufferPtr p2)
        {
            BufferPtr t1 = p1.Copy();
            BufferPtr t2 = p2.Copy();

            // Same walk and return values as strcmp, but each byte is compared through IV, so
            // ASCII case is ignored.
            for (; t1.IV == t2.IV && t1.NotEof; t1++, t2++)
            { }

            if (t1.IV == t2.IV && t1.Eof)
                return 0;

            if (t1.NotEof && t2.Eof)
                return -1;
            if (t2.NotEof && t1.Eof)
                return 1;

            // t1.V != t2.V 
            if( t1.IV <= t2.IV)
                return 1;

            return -1;
        }

        /// <summary>
        /// Compare two buffer string for equal, limit count.
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="s"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public static int strncmp(BufferPtr p1, string s, int count)
        {
            BufferPtr p2 = Encoding.Default.GetBytes(s);
            return strncmp(p1, p2, count);
        }

        /// <summary>
        /// Compare two buffer string for equal, limit count.
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public static int strncmp(BufferPtr p1, BufferPtr p2, int count)
        {
            BufferPtr t1 = p1.Copy();
            BufferPtr t2 = p2.Copy();

            int cc;
            // cc counts positions compared, so the walk stops at count bytes: "abcd" against "abx"
            // with count 2 stops at index 1 on equal bytes and returns 0. With count 0 or 1 only
            // the first byte is compared.
            for (cc = 1; t1.V == t2.V && t1.NotEof && cc < count; t1++, t2++, cc++)
            { }

            if (t1.V == t2.V && cc == count)
                return 0;

            // Both sides ended together after at least one step, which counts as equal even when
            // fewer than count bytes existed.
            if (t1.Eof && t2.Eof && cc > 1)
                return 0;

            if (t1.NotEof && t2.Eof)
                return -1;
            if (t2.NotEof && t1.Eof)
                return 1;

            if (t1.V <= t2.V)
                return 1;

            return -1;
        }
        /// <summary>
        /// Compare two buffer string for equal, case insensitive, limit count.
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="s"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public static int strnicmp(BufferPtr p1, string s, int count)
        {
            BufferPtr p2 = Encoding.Default.GetBytes(s);
            return strnicmp(p1, p2, count);
        }

        /// <summary>
        /// Search the first of find in ptr.
        /// </summary>
        /// <param name="ptr"></param>
        /// <param name="find"></param>
        /// <returns></returns>
        public static BufferPtr strstr(BufferPtr ptr, string find)
        {
            BufferPtr tFind = Encoding.Default.GetBytes(find);
            // Tries a match at each position from the cursor, comparing the full length of find;
            // returns a new pointer at the first match or null, leaving ptr unmoved.
            for (BufferPtr t = ptr.Copy(); !t.Eof; t++)
                if (0 == BufferPtr.strncmp(t, tFind, tFind.Length))
                    return t;
            return null;
        }
        /// <summary>
        /// Compare two buffer string for equal, case insensitive, limit count.
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public static int strnicmp(BufferPtr p1, BufferPtr p2, int count)
        {
            BufferPtr t1 = p1.Copy();
            BufferPtr t2 = p2.Copy();

            int cc;
            // Same logic as strncmp but compares through IV, so ASCII case is ignored.
            for (cc = 1; t1.IV == t2.IV && t1.NotEof && cc < count; t1++, t2++, cc++)
            { }

            if (t1.IV == t2.IV && cc == count)
                return 0;

            if (t1.Eof && t2.Eof && cc > 1)
                return 0;

            if (t1.NotEof && t2.Eof)
                return -1;
            if (t2.NotEof && t1.Eof)
                return 1;

            if (t1.IV <= t2.IV)
                return 1;

            return -1;
        }
        public override string ToString()
        {
            // Decodes only the bytes from the cursor to the end, using Encoding.Default.
            return Encoding.Default.GetString(m_buffer, m_index, Length);
        }
        public string ToString(int count)
        {
            // A count beyond the remaining bytes is clamped, so at most Length bytes are decoded.
            if (m_buffer.Length - m_index < count)
                count = m_buffer.Length - m_index;
            return Encoding.Default.GetString(m_buffer, m_index, count);
        }
    }
}
