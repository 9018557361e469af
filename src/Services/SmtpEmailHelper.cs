/*
 * Builds and sends HTML email over SMTP, and includes helpers that pick a sender address and parse
 * recipient lists. Every send goes through the MailMessage overload of SendEmailAsync. That
 * overload normalizes the host, defaults the port and tries SmtpClient first. If that attempt
 * fails, it may fall back to a hand-written SMTP dialogue that uses either implicit TLS or
 * STARTTLS. The raw path first serializes the message to MIME with SmtpClient's pickup-directory
 * mode, then sends EHLO, AUTH LOGIN, MAIL FROM, RCPT TO and DATA, checking each reply code. The
 * static constructor installs a process-wide certificate callback before any member runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Services
{
    public static class SmtpEmailHelper
    {
        /// <summary>
        /// Runs once before first use and replaces the global ServicePointManager callback for the
        /// whole process. From then on, certificates are accepted only when .NET reports no policy
        /// errors, and any other code that assigns the same property replaces or is replaced by
        /// this one.
        /// </summary>
        static SmtpEmailHelper()
        {
            ServicePointManager.ServerCertificateValidationCallback =
                (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
        }

        public static string ResolveFromAddress(
            string emailAddress,
            string compEmail,
            string mailServerUser,
            string defaultFallback = "no-reply@mailer.example")
        {
            foreach (var value in new[] { emailAddress, compEmail, mailServerUser, defaultFallback })
            {
                var candidate = ExtractFirstValidEmail(value);
                if (!string.IsNullOrWhiteSpace(candidate))
                    return candidate;
            }

            return "no-reply@mailer.example";
        }

        public static List<string> ParseRecipientEmails(string rawEmails)
        {
            if (string.IsNullOrWhiteSpace(rawEmails))
                return new List<string>();

            return rawEmails
                .Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(e => e.Trim())
                .Where(IsValidEmail)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public static List<string> ParseRecipients(string rawEmails)
        {
            return ParseRecipientEmails(rawEmails);
        }

        /// <summary>
        /// Unlike ParseRecipientEmails, this does not split on spaces, so a whole trimmed part is
        /// returned as written. That part may be a display-name form that MailAddress accepts, not
        /// just the bare address.
        /// </summary>
        public static string? ExtractFirstValidEmail(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;

            var parts = raw.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                var candidate = part.Trim();
                if (IsValidEmail(candidate))
                    return candidate;
            }

            return null;
        }

        private static bool IsValidEmail(string candidate)
        {
            // The '@' precheck rejects obvious non-addresses without paying for an exception.
            // MailAddress parsing decides everything else, and any parse exception means invalid.
            if (string.IsNullOrWhiteSpace(candidate) || !candidate.Contains('@'))
                return false;

            try
            {
                var addr = new MailAddress(candidate);
                return !string.IsNullOrWhiteSpace(addr.Address) && addr.Address.Contains('@');
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A blank host returns empty, which SendEmailAsync treats as unconfigured. Otherwise the
        /// host is trimmed, and only the two literal values below are mapped to hostnames. The raw
        /// path also uses this method for the TLS target name, so the certificate is matched
        /// against the mapped name.
        /// </summary>
        public static string NormalizeMailHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
                return string.Empty;

            var trimmed = host.Trim();

            // DNS hostnames are required for TLS certificate subject validation
            if (trimmed == "203.0.113.9")
                return "mail.vendor.example";

            if (trimmed == "203.0.113.58")
                return "mail.client.example";

            return trimmed;
        }

        public static async Task SendEmailAsync(
            string rawHost,
            int port,
            bool enableSsl,
            string userAuth,
            string passAuth,
            string fromAddress,
            string fromName,
            IEnumerable<string> recipients,
            string subject,
            string htmlBody,
            byte[] attachmentBytes = null,
            string attachmentFileName = null,
            object logger = null,
            int timeoutMs = 25000)
        {
            // Only fromAddress and then userAuth are tried as the sender, before the built-in
            // fallback.
            var resolvedFrom = ResolveFromAddress(fromAddress, null, userAuth);

            using var mailMsg = new MailMessage
            {
                From = new MailAddress(resolvedFrom, string.IsNullOrWhiteSpace(fromName) ? "Transport Operations" : fromName),
                Subject = subject,
                Body = htmlBody,
                IsBodyHtml = true
            };

            // A null sequence adds no recipients. Each entry may carry several addresses, and
            // every one that parses is added to To.
            foreach (var raw in recipients ?? Enumerable.Empty<string>())
            {
                foreach (var addr in ParseRecipientEmails(raw))
                    mailMsg.To.Add(addr);
            }

            // The attachment stream must stay open until the send finishes, so it is disposed in
            // the finally block only after the awaited send returns.
            MemoryStream attStream = null;
            try
            {
                if (attachmentBytes != null && attachmentBytes.Length > 0)
                {
                    attStream = new MemoryStream(attachmentBytes);
                    // The attachment is always labelled application/pdf, whatever the bytes
                    // contain.
                    mailMsg.Attachments.Add(new Attachment(attStream, string.IsNullOrWhiteSpace(attachmentFileName) ? "Document.pdf" : attachmentFileName, "application/pdf"));
                }

                await SendEmailAsync(rawHost, port, enableSsl, userAuth, passAuth, mailMsg, timeoutMs);
            }
            finally
            {
                attStream?.Dispose();
            }
        }

        public static async Task SendEmailAsync(
            string rawHost,
            int port,
            bool enableSsl,
            string userAuth,
            string passAuth,
            MailMessage message,
            int timeoutMs = 25000)
        {
            string host = NormalizeMailHost(rawHost);
            if (string.IsNullOrWhiteSpace(host)) throw new InvalidOperationException("SMTP Mail Server host is not configured.");
            // A zero or negative port becomes 587.
            if (port <= 0) port = 587;

            // SmtpClient only speaks STARTTLS, so 465 with SSL is first tried on 587. Any
            // exception from that attempt triggers the implicit-TLS raw send on 465, and an
            // exception there propagates to the caller.
            if (port == 465 && enableSsl)
            {
                try
                {
                    await SendViaSmtpClientAsync(host, 587, true, userAuth, passAuth, message, timeoutMs);
                    return;
                }
                catch
                {
                    // Fallback to raw implicit SSL at port 465 ONLY if 587 fails
                    await SendViaImplicitSslPort465Async(host, 465, userAuth, passAuth, message, timeoutMs);
                    return;
                }
            }

            try
            {
                await SendViaSmtpClientAsync(host, port, enableSsl, userAuth, passAuth, message, timeoutMs);
            }
            catch (Exception ex) when (enableSsl && (ex is AuthenticationException || ex.InnerException is AuthenticationException))
            {
                // Reached only when a TLS handshake failure surfaces directly or as the immediate
                // inner exception; other errors propagate. The fallback uses STARTTLS on the same
                // port, and the raw path normalizes the trimmed host only for the TLS target name.
                await SendViaRawSmtpStreamAsync(rawHost.Trim(), port, true, false, userAuth, passAuth, message, timeoutMs);
            }
        }

        private static async Task SendViaSmtpClientAsync(
            string host,
            int port,
            bool enableSsl,
            string userAuth,
            string passAuth,
            MailMessage message,
            int timeoutMs)
        {
            using var smtp = new SmtpClient(host, port)
            {
                EnableSsl = enableSsl,
                Timeout = timeoutMs,
                DeliveryMethod = SmtpDeliveryMethod.Network
            };

            // Credentials are set only when a user is given. A null password is sent as empty.
            if (!string.IsNullOrWhiteSpace(userAuth))
            {
                smtp.UseDefaultCredentials = false;
                smtp.Credentials = new NetworkCredential(userAuth.Trim(), passAuth ?? string.Empty);
            }

            await smtp.SendMailAsync(message);
        }

        private static async Task SendViaImplicitSslPort465Async(
            string host,
            int port,
            string userAuth,
            string passAuth,
            MailMessage message,
            int timeoutMs)
        {
            await SendViaRawSmtpStreamAsync(host, port, true, true, userAuth, passAuth, message, timeoutMs);
        }

        private static async Task SendViaRawSmtpStreamAsync(
            string host,
            int port,
            bool useSsl,
            bool implicitSsl,
            string userAuth,
            string passAuth,
            MailMessage message,
            int timeoutMs)
        {
            // Each call gets a unique directory, so concurrent sends never pick up each other's
            // .eml file.
            var tempPickupDir = Path.Combine(Path.GetTempPath(), "talnomex_smtp_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempPickupDir);

            byte[] mimeBytes;
            try
            {
                using var serializerClient = new SmtpClient
                {
                    DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory,
                    PickupDirectoryLocation = tempPickupDir
                };
                // Pickup mode only writes the MIME text to disk, which lets the raw dialogue send
                // exactly what SmtpClient would have produced.
                serializerClient.Send(message);

                var emlFile = Directory.GetFiles(tempPickupDir, "*.eml").FirstOrDefault()
                              ?? throw new InvalidOperationException("Failed to serialize MIME email message.");
                
                mimeBytes = await File.ReadAllBytesAsync(emlFile);
            }
            finally
            {
                // Errors from deleting the directory are swallowed so that cleanup cannot replace
                // the serialization result or its exception.
                try { Directory.Delete(tempPickupDir, true); } catch { }
            }

            using var tcp = new TcpClient();
            var connectTask = tcp.ConnectAsync(host, port);
            // The timeout covers only the connect step. Later reads and writes wait without a
            // limit.
            var timeoutTask = await Task.WhenAny(connectTask, Task.Delay(timeoutMs));
            if (timeoutTask != connectTask) throw new TimeoutException($"Timed out connecting to SMTP server {host}:{port}.");
            await connectTask;

            Stream activeStream = tcp.GetStream();
            SslStream sslStream = null;

            try
            {
                // With implicit TLS, the handshake happens before the server greeting, so the 220
                // greeting is read over the encrypted stream.
                if (useSsl && implicitSsl)
                {
                    sslStream = new SslStream(activeStream, false, (object s, X509Certificate cert, X509Chain chain, SslPolicyErrors err) => err == SslPolicyErrors.None);
                    await sslStream.AuthenticateAsClientAsync(NormalizeMailHost(host));
                    activeStream = sslStream;
                }

                await ExpectResponseAsync(activeStream, "220");
                await SendCommandAsync(activeStream, "EHLO " + Dns.GetHostName(), "250");

                // With STARTTLS, the greeting and the first EHLO happen in plain text. After the
                // upgrade, EHLO is sent again because the server discards session state learned
                // before TLS.
                if (useSsl && !implicitSsl)
                {
                    await SendCommandAsync(activeStream, "STARTTLS", "220");
                    sslStream = new SslStream(activeStream, false, (object s, X509Certificate cert, X509Chain chain, SslPolicyErrors err) => err == SslPolicyErrors.None);
                    await sslStream.AuthenticateAsClientAsync(NormalizeMailHost(host));
                    activeStream = sslStream;
                    await SendCommandAsync(activeStream, "EHLO " + Dns.GetHostName(), "250");
                }

                if (!string.IsNullOrWhiteSpace(userAuth))
                {
                    // AUTH LOGIN sends the base64 user and then the base64 password, expecting
                    // 334, 334 and finally 235.
                    await SendCommandAsync(activeStream, "AUTH LOGIN", "334");
                    await SendCommandAsync(activeStream, Convert.ToBase64String(Encoding.UTF8.GetBytes(userAuth.Trim())), "334");
                    await SendCommandAsync(activeStream, Convert.ToBase64String(Encoding.UTF8.GetBytes(passAuth ?? string.Empty)), "235");
                }

                var mailFromAddr = message.From?.Address ?? "no-reply@mailer.example";
                await SendCommandAsync(activeStream, $"MAIL FROM:<{mailFromAddr}>", "250");

                var recipients = new List<string>();
                foreach (var to in message.To) recipients.Add(to.Address);
                foreach (var cc in message.CC) recipients.Add(cc.Address);
                foreach (var bcc in message.Bcc) recipients.Add(bcc.Address);

                // To, CC and Bcc addresses are merged and deduplicated case-insensitively. A 251
                // reply (forwarded) counts as accepted.
                foreach (var rcpt in recipients.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    await SendCommandAsync(activeStream, $"RCPT TO:<{rcpt}>", "250", "251");
                }

                await SendCommandAsync(activeStream, "DATA", "354");
                // Applies dot-stuffing so that a body line starting with '.' cannot end DATA
                // early. For example, "a\r\n.b" becomes "a\r\n..b". The very first line has no
                // preceding CRLF, so it is checked separately. CRLF.CRLF then marks the end of the
                // data.
                var payloadStr = Encoding.ASCII.GetString(mimeBytes);
                payloadStr = payloadStr.Replace("\r\n.", "\r\n..");
                if (payloadStr.StartsWith(".")) payloadStr = "." + payloadStr;
                var endData = Encoding.ASCII.GetBytes(payloadStr + "\r\n.\r\n");
                await activeStream.WriteAsync(endData, 0, endData.Length);
                await activeStream.FlushAsync();
                await ExpectResponseAsync(activeStream, "250");

                // The message was already accepted at the 250 reply, so a failed QUIT is ignored.
                try { await SendCommandAsync(activeStream, "QUIT", "221"); } catch { }
            }
            finally
            {
                // The SslStream was created without leaving the inner stream open, so disposing it
                // also closes the network stream. The TcpClient using statement covers the
                // plain-text case.
                if (sslStream != null) await sslStream.DisposeAsync();
            }
        }

        private static async Task SendCommandAsync(Stream stream, string command, params string[] expectedCodes)
        {
            // The flush pushes the command out before the reply is read, so a buffered command
            // cannot leave both sides waiting.
            byte[] data = Encoding.ASCII.GetBytes(command + "\r\n");
            await stream.WriteAsync(data, 0, data.Length);
            await stream.FlushAsync();
            await ExpectResponseAsync(stream, expectedCodes);
        }

        /// <summary>
        /// Reads until the buffered text ends in CRLF and its last line is a final reply line,
        /// meaning exactly three characters or a space at index 3. For example, "250-SIZE\r\n250
        /// OK\r\n" stops after the second line, while a line starting "250-" keeps reading. End of
        /// stream also stops the loop.
        /// </summary>
        private static async Task ExpectResponseAsync(Stream stream, params string[] expectedCodes)
        {
            var sb = new StringBuilder();
            var buffer = new byte[1024];

            while (true)
            {
                var bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
                if (bytesRead <= 0) break;

                sb.Append(Encoding.ASCII.GetString(buffer, 0, bytesRead));

                var currentText = sb.ToString();
                if (currentText.EndsWith("\r\n"))
                {
                    var lines = currentText.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    if (lines.Length > 0)
                    {
                        var lastLine = lines[lines.Length - 1];
                        if (lastLine.Length >= 3 && (lastLine.Length == 3 || lastLine[3] == ' '))
                            break;
                    }
                }
            }

            var response = sb.ToString().Trim();
            if (expectedCodes != null && expectedCodes.Length > 0)
            {
                // The prefix match sees only the start of the trimmed text, so the code on the
                // first reply line decides the result. A mismatch throws SmtpException that
                // carries the full response.
                var matched = expectedCodes.Any(code => response.StartsWith(code, StringComparison.OrdinalIgnoreCase));
                if (!matched)
                {
                    throw new SmtpException("SMTP server rejected command. Response: " + response);
                }
            }
        }
    }
}
