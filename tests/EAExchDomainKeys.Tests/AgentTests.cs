/*
 * Drives the signing agent the way the sample program does, through factory, agent and
 * OnCategorizedMessage, and checks the bytes that come back. The constructor rewrites the key
 * files and the settings file before each test, and all tests share one static RSA key. DKIM
 * signatures are checked by MimeKit's DkimVerifier through a locator that returns that key.
 * DomainKeys signatures are checked by hand, as an RSA-SHA1 signature over the nofws text that
 * each case states.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using AlbeVex;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using MimeKit;
using MimeKit.Cryptography;
using Org.BouncyCastle.Crypto;
using Xunit;

namespace EAExchDomainKeys.Tests
{
    /// <summary>
    /// Every test writes the settings file and the log beside EAExchDomainKeys.dll, so they all
    /// stay in this one class, which xunit runs one test at a time.
    /// </summary>
    public class AgentTests
    {
        /// <summary>
        /// One key pair for the whole run, so the signer's private key and the locator's public key
        /// always match.
        /// </summary>
        private static readonly RSA s_key = RSA.Create(2048);
        private static readonly string s_folder = Path.GetDirectoryName(typeof(DKSigner).Assembly.Location);

        public AgentTests()
        {
            // The same key goes out in PKCS#8 and in PKCS#1 PEM form, so that ImportFromPem is
            // tried on both encodings.
            File.WriteAllText(Path.Combine(s_folder, "test.pem"), s_key.ExportPkcs8PrivateKeyPem());
            File.WriteAllText(Path.Combine(s_folder, "test-rsa.pem"), s_key.ExportRSAPrivateKeyPem());
            // The settings exercise a comment line, a blank line and a tab separator. The
            // mixed-case domain shows that the match ignores case while d= keeps the spelling from
            // this file.
            File.WriteAllText(Path.Combine(s_folder, "EAExchDomainKeys.conf"),
                "# domain selector keyfile dkim\r\nexample.com mail test.pem 1\r\n\r\nDK-Only.org sel\ttest-rsa.pem 0\r\n");
        }

        /// <summary>
        /// Runs one message through the agent as Exchange does: factory, agent, event.
        /// </summary>
        private static string Run(string message)
        {
            // Latin-1 maps each byte to one char and back, so no byte is lost in either direction.
            return Encoding.Latin1.GetString(Run(Encoding.Latin1.GetBytes(message)));
        }

        private static byte[] Run(byte[] message)
        {
            RoutingAgent agent = new DKSignerFactory().CreateAgent(new SmtpServer());
            MailItem item = new MailItem(message);
            agent.RaiseCategorizedMessage(item);
            MemoryStream output = new MemoryStream();
            item.GetMimeReadStream().CopyTo(output);
            return output.ToArray();
        }

        [Fact]
        public void SignsMessageFromConfiguredDomain()
        {
            string message = "From: Alice <alice@example.com>\r\nTo: bob@other.net\r\nSubject: Hi\r\n\r\nHello\r\n";
            string output = Run(message);
            Assert.EndsWith("\r\n" + message, output);
            // The signatures are everything in front of the untouched message. DKIM comes first,
            // and its closing CRLF is what precedes DomainKey-Signature.
            string signatures = output.Substring(0, output.Length - message.Length);
            Assert.StartsWith("DKIM-Signature: v=1; ", signatures);
            Assert.Contains("\r\nDomainKey-Signature: a=rsa-sha1; ", signatures);
        }

        [Theory]
        [InlineData("From: a@other.com\r\n\r\nbody\r\n")]
        [InlineData("From: Nobody <example.com>\r\n\r\nbody\r\n")]
        [InlineData("From: a@example.com\r\nSubject: no blank line\r\n")]
        [InlineData("From: a@example.com\r\nContent-Type: multipart/report; boundary=b\r\n\r\n--b\r\n\r\nx\r\n--b--\r\n")]
        [InlineData("From: a@example.com\r\nContent-Type: multipart/mixed; boundary=\"b\"\r\n\r\n--b\r\n\r\nx\r\n--b\r\nContent-Type: application/ms-tnef\r\n\r\nx\r\n--b--\r\n")]
        [InlineData("Sender: a@example.com\r\nSubject: no From field\r\n\r\nbody\r\n")]
        [InlineData("From: a@example.com\r\n\r\n")]
        public void LeavesMessageUnchanged(string text)
        {
            byte[] message = Encoding.ASCII.GetBytes(text);
            if (text.EndsWith("\r\n\r\n"))
            {
                // The case with an empty body is filled up past 36700160 bytes.
                Array.Resize(ref message, 36700161);
                Array.Fill(message, (byte)'a', text.Length, message.Length - text.Length);
            }
            // Each case must come back byte for byte: another domain, a From address with no @, no
            // blank line, a multipart/report, a TNEF part, no From field, and the padded oversized
            // message.
            Assert.Equal(message, Run(message));
        }

        [Fact]
        public void DomainKeysOnlyDomainGetsNoDkimSignature()
        {
            string output = Run("From: a@dk-only.org\r\n\r\nbody\r\n");
            Assert.StartsWith("DomainKey-Signature: a=rsa-sha1; c=nofws; d=DK-Only.org; s=sel; ", output);
            Assert.DoesNotContain("DKIM-Signature", output);
        }

        /// <summary>
        /// DKIM is checked by MimeKit; DomainKeys by RSA over the nofws text written out here.
        /// </summary>
        [Theory]
        [InlineData("From: Alice <a@example.com>\r\nTo: b@other.net\r\nReceived: by x\r\nSubject: Hello\r\n \t folded  \t world \r\nTo: c@other.net\r\n",
            "A  b\t c \r\nd\r\n",
            "From:Alice<a@example.com>\r\nTo:b@other.net\r\nTo:c@other.net\r\nSubject:Hellofoldedworld\r\n\r\nAbc\r\nd\r\n")]
        [InlineData("From: a@example.com\r\n", "Text\r\n\r\n \t\r\n\r\n", "From:a@example.com\r\n\r\nText\r\n")]
        [InlineData("From: a@example.com\r\n", "", "From:a@example.com\r\n")]
        public void SignaturesVerify(string header, string body, string domainKeysText)
        {
            // The blank line's CRLF is added here, so an empty body still gives a well-formed
            // message.
            string output = Run(header + "\r\n" + body);

            MimeMessage message = MimeMessage.Load(new MemoryStream(Encoding.Latin1.GetBytes(output)));
            DkimVerifier verifier = new DkimVerifier(new TestKeyLocator());
            Assert.True(verifier.Verify(message, message.Headers[message.Headers.IndexOf("DKIM-Signature")]));

            // Skips the three characters of "\tb=" and reads up to the CRLF, since HashDKBody
            // writes the b= value on one line.
            int start = output.IndexOf("\tb=", output.IndexOf("DomainKey-Signature:")) + 3;
            byte[] signature = Convert.FromBase64String(output.Substring(start, output.IndexOf("\r\n", start) - start));
            // In the first case, fields come in first-appearance order, both To fields sit
            // together, and Received is left out. The folded Subject loses its spaces, tabs and
            // CRLFs. The body "A  b\t c \r\nd\r\n" becomes "\r\nAbc\r\nd\r\n". In the third case
            // the lone "\r\n" body is trimmed to nothing.
            Assert.True(s_key.VerifyData(Encoding.ASCII.GetBytes(domainKeysText), signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void LogRecordsSignedAndUnconfiguredMessages()
        {
            string log = Path.Combine(s_folder, "EAExchDomainKeys.log");
            // Starting with no log means the assertions see only these two runs.
            File.Delete(log);
            Run("From: a@example.com\r\n\r\nbody\r\n");
            Run("From: a@other.com\r\n\r\nbody\r\n");
            string text = File.ReadAllText(log);
            Assert.Contains("Signed", text);
            Assert.Contains("No config found for Domain: other.com", text);
        }

        /// <summary>
        /// Hands back the test key for any selector, as DNS would for the published record.
        /// </summary>
        private class TestKeyLocator : DkimPublicKeyLocatorBase
        {
            public override AsymmetricKeyParameter LocatePublicKey(string methods, string domain, string selector, CancellationToken cancellationToken)
            {
                // Builds record text shaped like a DNS key record from the public key, whatever
                // the domain and selector.
                return GetPublicKey("k=rsa; p=" + Convert.ToBase64String(s_key.ExportSubjectPublicKeyInfo()));
            }

            public override Task<AsymmetricKeyParameter> LocatePublicKeyAsync(string methods, string domain, string selector, CancellationToken cancellationToken)
            {
                return Task.FromResult(LocatePublicKey(methods, domain, selector, cancellationToken));
            }
        }
    }
}
