namespace SOLNOTEC.Support
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Security.Authentication;
    using System.Text;


    /// <summary>
    /// Minimal, dependency-free SMTP (RFC 5321) client. Implements the command /
    /// response protocol (HELO/EHLO, STARTTLS, AUTH PLAIN/LOGIN, MAIL FROM,
    /// RCPT TO, DATA, QUIT) over a plain, implicit-TLS or STARTTLS socket,
    /// so it runs on .NET 4.7.2 and CIP-Mono alike.
    /// </summary>
    public class SOLNOTECSmtp : IDisposable
    {
        #region config
        private string _host = string.Empty;
        private int _port = 587;
        private SOLNOTECSmtpSecurity _security;
        private string _username = string.Empty;
        private string _password = string.Empty;
        private string _heloName = string.Empty;
        private int _connectTimeout = 15;
        private int _timeout = 30;
        #endregion
        #region results
        private string _lastError = string.Empty;
        private bool _loginRefused;
        private bool _lastEncrypted;
        #endregion
        #region session
        private readonly object _sync = new object();
        private TcpClient socket;
        private Stream stream;
        private List<String> extensions = new List<String>();
        private Int32 lastCode;
        private Int32 connectTimeoutSecs;
        private Int32 readTimeoutSecs;
        #endregion

        #region diagnostics
        /// <summary>
        /// Console trace callback, set by the caller. Invoked on entry of the
        /// session methods, for every command sent and every reply line received,
        /// and for refusal and failure details. Credentials are not echoed.
        /// </summary>
        public Action<String> onConsole;
        #endregion

        /// <summary>
        /// Unexpected-exception notification. Fires at the top-level catch in
        /// <see cref="Send(SOLNOTECSmtpMessage)"/> with the caught <see cref="System.Exception"/>,
        /// once per failing call, after the last-error mapping.
        /// </summary>
        public Action<string, Exception> onException;

        public SOLNOTECSmtp()
        {
        }

        public string Host { get => _host ; set => _host  = value; }

        public int Port { get => _port ; set => _port  = value; }

        public SOLNOTECSmtpSecurity Security { get => _security ; set => _security  = value; }

        public string Username { get => _username ; set => _username  = value; }

        public string Password { get => _password ; set => _password  = value; }

        /// <summary>
        /// Identity announced in EHLO/HELO (e.g. the host email domain); when
        /// empty the local IPv4 address is used in an address literal, or
        /// "localhost" when none is known.
        /// </summary>
        public string HeloName { get => _heloName ; set => _heloName  = value; }

        public int connectTimeout { get => _connectTimeout ; set => _connectTimeout  = value; }

        public int timeout { get => _timeout ; set => _timeout  = value; }

        /// <summary>
        /// Last SMTP or network failure, for display and logging.
        /// </summary>
        public string lastError { get => _lastError; }

        private void setLastError(String value) => _lastError = value;

        /// <summary>
        /// True when the last AUTH attempt was refused with reply code 535 or 534:
        /// the credentials were delivered, but were rejected.
        /// </summary>
        public bool loginRefused { get => _loginRefused; }

        private void setLoginRefused(Boolean value) => _loginRefused = value;

        /// <summary>
        /// True when the last session was switched to an encrypted connection.
        /// </summary>
        public bool lastEncrypted { get => _lastEncrypted; }

        private void setLastEncrypted(Boolean value) => _lastEncrypted = value;

        /// <summary>
        /// Closes any open connection.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("⏎-[SOLNOTECSmtp.Dispose]");
            closeConnection();
        }

        #region public
        /// <summary>
        /// Sends a message over its own connection and logs out. Connects and
        /// authenticates like <see cref="Check"/>, then runs MAIL FROM, RCPT TO
        /// and DATA.
        /// </summary>
        /// <param name="message">Complete message to transmit.</param>
        /// <returns>True when the server accepted the message for at least one recipient.</returns>
        public bool Send(SOLNOTECSmtpMessage message)
        {
            onConsole?.Invoke(String.Format("▶-[SOLNOTECSmtp.Send]Host[{0}]Port[{1}]Subject[{2}]", Host, Port, message?.Subject));
            lock (_sync)
            {
                try {
                    if(!validateMessage(message))
                        return false;
                    connectTimeoutSecs = connectTimeout;
                    readTimeoutSecs = timeout;
                    if(!check())
                        return false;
                    if(!expectReply("MAIL FROM:<" + sanitizeValue(message.From) + ">", new int[] { 250 }))
                        return logoutProtocol(false);
                    var accepted = 0;

                    foreach(String to in message.To)
                    {
                        if(expectReply("RCPT TO:<" + sanitizeValue(to) + ">", new int[] { 250, 251 }))
                            accepted++;
                        else
                            onConsole?.Invoke("  !!! recipient <" + to + "> rejected: " + lastError);
                    }

                    if(accepted == 0)
                    {
                        setLastError("No recipient accepted: " + lastError);
                        return logoutProtocol(false);
                    }
                    if(!expectReply("DATA", new int[] { 354 }))
                        return logoutProtocol(false);
                    sendCommand(dotStuff(composeMessage(message)) + "\r\n.\r\n", false);
                    applyReadTimeout(Math.Max(readTimeoutSecs, 600));
                    var dataAccepted = expectReply(new int[] { 250 });
                    applyReadTimeout(readTimeoutSecs);
                    if(!dataAccepted)
                        return logoutProtocol(false);
                    onConsole?.Invoke(String.Format("Message accepted for {0} of {1} recipient(s).",
                        accepted, message.To.Count));
                    setLastError(String.Empty);
                    return logoutProtocol(true);
                }
                catch(Exception error)
                {
                    setLastError(exceptionClassifier(error));
                    closeConnection();
                    onException?.Invoke("SOLNOTEC.Support.SOLNOTECSmtp.Send", error);
                    return false;
                }
            }
        }

        /// <summary>
        /// Validates the configured host: establishes the TCP/SSL connection
        /// (implicit TLS or plain-then-STARTTLS), takes the server greeting,
        /// negotiates EHLO/HELO, encrypts when required and authenticates.
        /// </summary>
        /// <param name="connectSeconds">Connect timeout override; 0 keeps the configured value.</param>
        /// <param name="readSeconds">Read/command timeout override; 0 keeps the configured value.</param>
        /// <returns>True when the host answered an authenticated session.</returns>
        public bool Check(int connectSeconds = 0, int readSeconds = 0)
        {
            onConsole?.Invoke(String.Format("▶-[SOLNOTECSmtp.Check]Host[{0}]Port[{1}]Security[{2}]Connect[{3}]Read[{4}]",
                Host, Port, Security, connectSeconds, readSeconds));
            lock (_sync)
            {
                try {
                    connectTimeoutSecs = connectSeconds > 0 ? connectSeconds : connectTimeout;
                    readTimeoutSecs = readSeconds > 0 ? readSeconds : timeout;
                    if(!check())
                        return false;
                    setLastError(String.Empty);
                    return logoutProtocol(true);
                }
                catch(Exception error)
                {
                    setLastError(exceptionClassifier(error));
                    onConsole?.Invoke("  !!! " + lastError);
                    closeConnection();
                    return false;
                }
            }
        }

        #region helpers
        /// <summary>
        /// Splits a free-form address list into distinct, trimmed SMTP envelope
        /// addresses; separators are <c>,</c>, <c>;</c>, <c>\n</c>, <c>\r</c>,
        /// whitespace, and <c>display name &lt;address&gt;</c> form is reduced
        /// to the bare address.
        /// </summary>
        public static List<String> ParseAddresses(String text)
        {
            String value;
            List<String> result = new List<String>();

            if(String.IsNullOrWhiteSpace(text))
                return result;
            foreach(String chunk in text.Split(ADDRESS_SEPARATORS, StringSplitOptions.RemoveEmptyEntries))
            {
                Int32 angleOpen = chunk.IndexOf('<');
                Int32 angleClose = chunk.IndexOf('>', angleOpen + 1);
                String[] candidates = angleOpen >= 0 && angleClose > angleOpen
                    ? new String[] { chunk.Substring(angleOpen + 1, angleClose - angleOpen - 1) }
                    : chunk.Split(new Char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

                foreach(String candidate in candidates)
                {
                    value = candidate.Trim().Trim('"', '\'');
                    if(value.Length == 0)
                        continue;
                    if(result.Any(existing => String.Equals(existing, value, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    result.Add(value);
                }
            }
            return result;
        }

        /// <summary>
        /// True when the value is a syntactically acceptable <c>local@domain</c>
        /// address with a dotted, non-empty domain.
        /// </summary>
        public static Boolean IsValidAddress(String address)
        {
            Int32 at;
            String domain;

            if(String.IsNullOrWhiteSpace(address))
                return false;
            at = address.IndexOf('@');
            if(at < 1 || at != address.LastIndexOf('@'))
                return false;
            if(address.IndexOfAny(new Char[] { ' ', '<', '>', '"', ',', ';', '\r', '\n' }) >= 0)
                return false;
            domain = address.Substring(at + 1);
            return domain.Length > 2 && domain.IndexOf('.') > 0
                && !domain.EndsWith(".") && !domain.Contains("..");
        }

        /// <summary>
        /// Maps a configuration string onto <see cref="SOLNOTECSmtpSecurity"/>;
        /// unknown values resolve to <see cref="SOLNOTECSmtpSecurity.Auto"/>.
        /// </summary>
        public static SOLNOTECSmtpSecurity ParseSecurity(String text)
        {
            String value = (text ?? String.Empty).Trim().ToLowerInvariant().Replace(" ", String.Empty);

            if(value.StartsWith("starttls"))
                return SOLNOTECSmtpSecurity.StartTls;
            if(value == "tls" || value == "ssl" || value == "implicit")
                return SOLNOTECSmtpSecurity.Tls;
            if(value == "plain" || value == "none" || value == "unsecure")
                return SOLNOTECSmtpSecurity.None;
            return SOLNOTECSmtpSecurity.Auto;
        }
        #endregion
        #endregion
        #region internals
        private Boolean check()
        {
            onConsole?.Invoke(String.Format("▶-[SOLNOTECSmtp.check]Host[{0}]Port[{1}]Security[{2}]", Host, Port, Security));
            setLoginRefused(false);
            setLastEncrypted(false);
            setLastError(String.Empty);
            closeConnection();
            if(String.IsNullOrWhiteSpace(Host))
            {
                setLastError("No SMTP host configured.");
                return false;
            }

            Boolean implicitTls = (Security == SOLNOTECSmtpSecurity.Tls)
                || (Security == SOLNOTECSmtpSecurity.Auto && Port == 465);

            if(!openConnection())
                return false;
            if(implicitTls)
                startTls();
            if(!expectReply(new Int32[] { 220 }))
                return logoutProtocol(false);
            if(!negotiateIdentity())
                return logoutProtocol(false);
            if(!implicitTls && Security != SOLNOTECSmtpSecurity.None)
            {
                if(serviceAdvertised("STARTTLS"))
                {
                    if(!expectReply("STARTTLS", new Int32[] { 220 }))
                        return logoutProtocol(false);
                    startTls();
                    if(!negotiateIdentity())
                        return logoutProtocol(false);
                }
                else if(Security == SOLNOTECSmtpSecurity.StartTls || !String.IsNullOrEmpty(Username))
                {
                    setLastError("The server does not advertise STARTTLS.");
                    return logoutProtocol(false);
                }
            }
            if(!String.IsNullOrEmpty(Username))
                return login();
            return true;
        }
        /// <summary>
        /// Opens the TCP connection to the configured host within the connect
        /// timeout and keeps the plain network stream. On failure the
        /// connection is closed and <see cref="lastError"/> describes the cause.
        /// </summary>
        /// <returns>True once the socket is connected.</returns>
        private Boolean openConnection()
        {
            TcpClient client;
            NetworkStream network;

            onConsole?.Invoke(String.Format("▶-[SOLNOTECSmtp.openConnection]Host[{0}]Port[{1}]", Host, Port));
            client = new TcpClient();
            IAsyncResult connection = client.BeginConnect(Host.Trim(), Port, null, null);
            if(!connection.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(connectTimeoutSecs)))
            {
                try
                {
                    client.Close();
                }
                catch
                { }
                setLastError(String.Format("Connection to {0}:{1} timed out after {2} second(s).",
                    Host, Port, connectTimeoutSecs));
                return false;
            }
            try
            {
                client.EndConnect(connection);
            }
            catch(Exception error)
            {
                try
                {
                    client.Close();
                }
                catch
                { }
                setLastError(exceptionClassifier(error));
                return false;
            }
            client.NoDelay = true;
            network = client.GetStream();
            network.ReadTimeout = readTimeoutSecs * 1000;
            network.WriteTimeout = readTimeoutSecs * 1000;
            socket = client;
            this.stream = network;
            return true;
        }
        /// <summary>
        /// Wraps the current stream in TLS, validating the server certificate
        /// against the configured host name and offering TLS 1.0 to 1.2, plus
        /// TLS 1.3 on the desktop runtime.
        /// </summary>
        /// <exception cref="AuthenticationException">The server certificate does not match or the protocols cannot be agreed.</exception>
        private void startTls()
        {
            onConsole?.Invoke("▶-[SOLNOTECSmtp.startTls]Host[" + Host);
            SslStream ssl = new SslStream(this.stream, false,
                (sender, certificate, chain, policyErrors) => policyErrors == SslPolicyErrors.None);
            SslProtocols protocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;

#pragma warning disable 0618
            if(typeof(Object).Assembly.GetName().Name == "mscorlib")
                protocols |= (SslProtocols)12288;
#pragma warning restore 0618
            ssl.AuthenticateAsClient(Host.Trim(), null, protocols, false);
            stream = ssl;
            setLastEncrypted(true);
            onConsole?.Invoke(String.Format("  .. TLS established ({0}/{1})", ssl.SslProtocol, ssl.CipherAlgorithm));
        }

        /// <summary>
        /// Sends the EHLO command and, when EHLO is rejected, retries with HELO
        /// (RFC 5321 permits connecting to servers that predate ESMTP). The
        /// advertised service extensions are recorded so the protocol can check
        /// for e.g. <c>STARTTLS</c> and <c>AUTH</c>.
        /// </summary>
        /// <returns>True once the server accepted the identity greeting.</returns>
        private Boolean negotiateIdentity()
        {
            onConsole?.Invoke("▶-[SOLNOTECSmtp.negotiateIdentity]Identity[" + HeloName);
            IPAddress local = (socket?.Client?.LocalEndPoint as IPEndPoint)?.Address;
            String identity = !String.IsNullOrWhiteSpace(HeloName)
                ? sanitizeValue(HeloName)
                : (local != null && local.AddressFamily == AddressFamily.InterNetwork
                    ? String.Format("[{0}]", local)
                    : "localhost");

            sendCommand("EHLO " + identity + "\r\n", true);
            List<String> reply = readReply(out Int32 code);

            if(code == 250)
            {
                extensions = reply.Skip(1).ToList();

                return true;
            }
            extensions = new List<String>();
            return expectReply("HELO " + identity, new Int32[] { 250 });
        }
        /// <summary>
        /// Runs the AUTH exchange advertised by the server, preferring
        /// AUTH PLAIN and using AUTH LOGIN only when the server offers LOGIN
        /// without PLAIN. A refused login is reported with a detail line.
        /// </summary>
        /// <returns>True when the credentials were accepted.</returns>
        private Boolean login()
        {
            onConsole?.Invoke("▶-[SOLNOTECSmtp.login]Username[" + Username);
            List<String> advertised = extensions
                .Where(line => line.StartsWith("AUTH"))
                .SelectMany(line => line.Replace("=", " ").Split(new Char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                    .Skip(1))
                .ToList();

            if(extensions.Count > 0 && advertised.Count == 0)
            {
                setLastError(lastEncrypted
                    ? "The server advertises no authentication mechanism."
                    : "The server advertises no authentication mechanism over the unencrypted handshake.");
                return logoutProtocol(false);
            }
            if(advertised.Contains("LOGIN") && !advertised.Contains("PLAIN"))
            {
                if(expectReply("AUTH LOGIN", new Int32[] { 334 })
                    && expectReply(base64Text(Username), new Int32[] { 334 }, true)
                    && expectReply(base64Text(Password), new Int32[] { 235 }, true))
                    return true;
            }
            else if(expectReply("AUTH PLAIN " + base64Text("\0" + Username + "\0" + Password), new Int32[] { 235 }, true))
                return true;
            setLoginRefused(lastCode == 535 || lastCode == 534);
            onConsole?.Invoke("  !!! authentication detail: " + lastError);
            return logoutProtocol(false);
        }
        /// <summary>
        /// Completes a session: sends the QUIT command when the connection is
        /// still open, then closes the socket. Returns the supplied result so
        /// callers can complete with a single expression.
        /// </summary>
        /// <param name="result">Value returned to the caller.</param>
        /// <returns>The supplied <paramref name="result"/>.</returns>
        private Boolean logoutProtocol(Boolean result)
        {
            onConsole?.Invoke(String.Format("▶-[SOLNOTECSmtp.logoutProtocol]Result[{0}]", result));
            try
            {
                if(stream != null)
                {
                    sendCommand("QUIT\r\n", true);
                    Int32 code;

                    readReply(out code);
                }
            }
            catch
            { }
            closeConnection();
            return result;
        }
        /// <summary>
        /// Closes the SMTP socket and stream, if open, and clears both references.
        /// </summary>
        private void closeConnection()
        {
            onConsole?.Invoke("▶-[SOLNOTECSmtp.closeConnection]");
            try
            {
                stream?.Dispose();
            }
            catch
            { }
            try
            {
                socket?.Close();
            }
            catch
            { }
            stream = null;
            socket = null;
        }
        /// <summary>
        /// Sends a command and verifies the reply code against the supplied
        /// acceptable set; on mismatch <see cref="lastError"/> carries the reply
        /// text for display and logging.
        /// </summary>
        /// <param name="command">ASCII command to send (CRLF is appended).</param>
        /// <param name="acceptable">Reply codes that count as success.</param>
        /// <param name="secret">When true the command carries credentials and is not echoed.</param>
        /// <returns>True when the reply code is in the accepted set.</returns>
        /// <exception cref="IOException">An I/O error occurred while reading or writing the connection.</exception>
        private Boolean expectReply(String command, Int32[] acceptable, Boolean secret = false)
        {
            onConsole?.Invoke("▶-[SOLNOTECSmtp.expectReply]Command[" + (secret ? "[credentials hidden]" : command));
            sendCommand(command + "\r\n", false, secret);
            return expectReply(acceptable);
        }

        /// <summary>
        /// Reads a reply and verifies the code against the supplied acceptable
        /// set.
        /// </summary>
        /// <param name="acceptable">Reply codes that count as success.</param>
        /// <returns>True when the reply code is in the accepted set.</returns>
        /// <exception cref="IOException">An I/O error occurred while reading the connection.</exception>
        private Boolean expectReply(Int32[] acceptable)
        {
            onConsole?.Invoke("▶-[SOLNOTECSmtp.expectReply(Acceptable)]Codes[" + String.Join(", ", acceptable.Select(code => code.ToString())));
            List<String> reply = readReply(out Int32 code);

            if(acceptable.Contains(code))
                return true;
            setLastError(reply.Count > 0 ? String.Join(" ", reply) : "No reply from server.");
            return false;
        }
        /// <summary>
        /// Reads one (possibly multi-line) SMTP reply. The numeric code and the
        /// text of every line are returned; a '-' after the code marks a reply
        /// that continues on the next line.
        /// </summary>
        /// <param name="code">Three-digit reply code, or 0 when none could be parsed.</param>
        /// <returns>The text of every reply line; the first line is prefixed with the code.</returns>
        /// <exception cref="IOException">An I/O error occurred while reading the connection.</exception>
        private List<string> readReply(out Int32 code)
        {
            onConsole?.Invoke("▶-[SOLNOTECSmtp.readReply(code out)]");
            List<String> lines = new List<String>();
            Boolean more;

            code = 0;
            do
            {
                String line = readLine();

                if(line == null)
                    break;
                onConsole?.Invoke("◀-- " + line);
                more = line.Length > 3 && line[3] == '-';
                Int32.TryParse(line.Length >= 3 ? line.Substring(0, 3) : line, out code);
                lines.Add(line.Length > 4 ? line.Substring(4) : String.Empty);
            }
            while(more);
            lastCode = code;
            if(lines.Count > 0)
                lines[0] = String.Format("{0} {1}", code, lines[0]);
            return lines;
        }
        /// <summary>
        /// Reads one CRLF-terminated line from the byte stream; a clean end of
        /// stream with pending octets returns the partial line.
        /// </summary>
        /// <returns>Decoded line without CRLF, or null at clean end of stream.</returns>
        /// <exception cref="IOException">An I/O error occurred while reading the connection.</exception>
        private string readLine()
        {
            onConsole?.Invoke("▶-[SOLNOTECSmtp.readLine]");
            List<Byte> buffer = new List<Byte>();
            Int32 octet;

            while(true)
            {
                octet = stream.ReadByte();
                if(octet < 0)
                    return buffer.Count > 0 ? Encoding.UTF8.GetString(buffer.ToArray()) : null;
                if(octet == '\n')
                    break;
                if(octet != '\r')
                    buffer.Add((Byte)octet);
            }
            return Encoding.UTF8.GetString(buffer.ToArray());
        }
        /// <summary>
        /// Writes raw command text to the stream; the caller supplies CRLF.
        /// </summary>
        /// <param name="command">Command text, including its line ending.</param>
        /// <param name="alwaysEcho">When true the command text is echoed whatever its length.</param>
        /// <param name="secret">When true the command carries credentials and is not echoed.</param>
        /// <exception cref="IOException">An I/O error occurred while writing the connection.</exception>
        private void sendCommand(String command, Boolean alwaysEcho, Boolean secret = false)
        {
            // long texts such as the message body are summarised by their length
            if(secret)
                onConsole?.Invoke("▶-- [credentials hidden]");
            else if(alwaysEcho || command.Length < 500)
                onConsole?.Invoke("▶-- " + command.TrimEnd());
            else
                onConsole?.Invoke(String.Format("▶-- [message body, {0} chars]", command.Length));
            byte[] bytes = Encoding.UTF8.GetBytes(command);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        /// <summary>
        /// Applies one read-timeout value, in seconds, to the open stream.
        /// </summary>
        /// <param name="seconds">Read timeout in seconds.</param>
        private void applyReadTimeout(Int32 seconds)
        {
            onConsole?.Invoke(String.Format("▶-[SOLNOTECSmtp.applyReadTimeout(seconds)]Seconds[{0}]", seconds));
            stream.ReadTimeout = seconds * 1000;
        }

        /// <summary>
        /// True when the advertised service extensions include the named keyword.
        /// </summary>
        /// <param name="service">SMTP service extension keyword to test.</param>
        /// <returns>True when the extension is advertised.</returns>
        private Boolean serviceAdvertised(String service)
        {
            onConsole?.Invoke("▶-[SOLNOTECSmtp.serviceAdvertised]Service[" + service);
            return extensions.Any(line => (line + " ").StartsWith(service.ToUpperInvariant() + " ",
                StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Rejects a message that could not be transmitted reliably.
        /// </summary>
        /// <param name="message">Message to validate.</param>
        /// <returns>True when the message may be sent.</returns>
        private Boolean validateMessage(SOLNOTECSmtpMessage message)
        {
            onConsole?.Invoke("▶-[SOLNOTECSmtp.validateMessage]");
            if(message == null)
                setLastError("No message supplied.");
            else if(!IsValidAddress(message.From))
                setLastError("Invalid sender address: " + message.From);
            else if(message.To.Count == 0)
                setLastError("No recipient addresses given.");
            else if(message.To.Any(to => !IsValidAddress(to)))
                setLastError("Invalid recipient address: " + message.To.First(to => !IsValidAddress(to)));
            else
                return true;
            return false;
        }

        /// <summary>
        /// Builds the RFC 5322 DATA section: header block, blank line and the
        /// body base64-encoded in 76-character lines. Non-ASCII text in Subject
        /// and the display name is emitted as RFC 2047 encoded-words.
        /// </summary>
        private String composeMessage(SOLNOTECSmtpMessage message)
        {
            onConsole?.Invoke("▶-[SOLNOTECSmtp.composeMessage]Subject[" + message.Subject);
            StringBuilder part = new StringBuilder();
            String from = sanitizeValue(message.From);
            String domain = from.Substring(from.IndexOf('@') + 1);
            DateTimeOffset now = DateTimeOffset.Now;
            TimeSpan offset = now.Offset;
            String utcOffset = String.Format("{0}{1:00}{2:00}", offset < TimeSpan.Zero ? "-" : "+",
                Math.Abs(offset.Hours), Math.Abs(offset.Minutes));

            part.Append("Date: " + now.ToString("ddd, dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " " + utcOffset + "\r\n");
            part.Append("From: " + encodeMailbox(message.FromName, from) + "\r\n");
            part.Append("To: " + String.Join(", ", message.To.Select(sanitizeValue)) + "\r\n");
            if(IsValidAddress(message.ReplyTo))
                part.Append("Reply-To: " + sanitizeValue(message.ReplyTo) + "\r\n");
            part.Append("Subject: " + encodeHeader(message.Subject) + "\r\n");
            part.Append(string.Format("Message-ID: <{0}@{1}>\r\n", Guid.NewGuid(), domain));
            if(message.Priority > 0)
                part.Append("X-Priority: 1\r\nImportance: high\r\n");
            if(message.Priority < 0)
                part.Append("X-Priority: 5\r\nImportance: low\r\n");
            part.Append("MIME-Version: 1.0\r\n");
            part.Append("Content-Type: text/plain; charset=utf-8\r\n");
            part.Append("Content-Transfer-Encoding: base64\r\n");
            part.Append("\r\n");
            String blob = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                (message.Body ?? String.Empty).Replace("\r\n", "\n").Replace("\n", "\r\n")));

            for(Int32 index = 0; index < blob.Length; index += 76)
                part.Append(blob.Substring(index, Math.Min(76, blob.Length - index)) + "\r\n");
            return part.ToString().TrimEnd(new Char[] { '\r', '\n' });
        }

        /// <summary>
        /// Encodes an optional display name plus a mailbox for a message header,
        /// using RFC 2047 B-encoded-words when the name is not plain 7-bit ASCII
        /// or holds quotes or backslashes.
        /// </summary>
        /// <param name="name">Optional display name.</param>
        /// <param name="address">Mailbox the header refers to.</param>
        /// <returns>Encoded header value, or the address alone when the name is empty.</returns>
        private static String encodeMailbox(String name, String address)
        {
            String value = sanitizeValue(name);
            if(value.Length == 0)
                return address;
            if(!isPlainAscii(value) || value.IndexOfAny(new Char[] { '"', '\\' }) >= 0)
                return encodeWords(value) + " <" + address + ">";
            return "\"" + value + "\" <" + address + ">";
        }
        /// <summary>
        /// Sanitizes a header value and encodes it to RFC 2047 encoded-words
        /// when it carries non-ASCII text or is very long.
        /// </summary>
        /// <param name="value">Header text to encode.</param>
        /// <returns>Encoded value, or the sanitized value when it is plain 7-bit ASCII.</returns>
        private static String encodeHeader(String value)
        {
            value = sanitizeValue(value);
            if(!isPlainAscii(value) || value.Length >= 900)
                return encodeWords(value);
            return value;
        }
        /// <summary>
        /// Encodes text as RFC 2047 B-encoded-words, several of them so long
        /// text fits the header line limit.
        /// </summary>
        /// <param name="value">Text to encode.</param>
        /// <returns>Folded sequence of encoded-words.</returns>
        private static String encodeWords(String value)
        {
            List<String> words = new List<String>();
            StringBuilder text = new StringBuilder();
            Int32 bytes = 0;

            for(Int32 index = 0; index < value.Length; index++)
            {
                String unit = value.Substring(index, Char.IsHighSurrogate(value[index]) && index + 1 < value.Length ? 2 : 1);
                Int32 size = Encoding.UTF8.GetByteCount(unit);

                if(bytes + size > 45)
                {
                    words.Add(text.ToString());
                    text.Clear();
                    bytes = 0;
                }
                text.Append(unit);
                bytes += size;
                index += unit.Length - 1;
            }
            if(text.Length > 0)
                words.Add(text.ToString());
            return String.Join("\r\n ", words.Select(word => "=?utf-8?B?"
                + Convert.ToBase64String(Encoding.UTF8.GetBytes(word)) + "?="));
        }
        /// <summary>
        /// Prepares the composed message text for the DATA section; a leading
        /// dot is doubled per RFC 5321.
        /// </summary>
        /// <param name="value">Composed message text.</param>
        /// <returns>Prepared text.</returns>
        private static String dotStuff(String value)
        {
            String safe = value.Replace("|", " ");

            if(!safe.StartsWith("."))
                return safe;
            return "." + safe;
        }
        /// <summary>
        /// Removes pipe characters and newlines and trims whitespace from a
        /// string bound for an SMTP command or header.
        /// </summary>
        /// <param name="value">Untrusted input string.</param>
        /// <returns>Sanitised string safe for SMTP embedding.</returns>
        private static String sanitizeValue(String value)
        {
            return (value ?? String.Empty).Replace("|", " ").Replace('\r', ' ').Replace('\n', ' ').Trim();
        }
        /// <summary>
        /// True when the value contains only 7-bit ASCII characters.
        /// </summary>
        /// <param name="value">String to test.</param>
        /// <returns>True when every character is in the 7-bit range.</returns>
        private static Boolean isPlainAscii(String value)
        {
            return value.All(character => character < 128);
        }
        /// <summary>
        /// Base64-encodes a text string using UTF-8.
        /// </summary>
        /// <param name="value">Text to encode.</param>
        /// <returns>Base64 representation of the UTF-8 bytes.</returns>
        private static String base64Text(String value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? String.Empty));
        }

        /// <summary>
        /// Maps well-known socket, timeout and TLS failures onto a more
        /// readable explanation for <see cref="lastError"/>.
        /// </summary>
        /// <param name="error">Exception thrown from socket, TLS or I/O paths.</param>
        /// <returns>Long-form desciption suitable for log output.</returns>
        private String exceptionClassifier(Exception error)
        {
            onConsole?.Invoke("▶-[SOLNOTECSmtp.exceptionClassifier]Type[" + error.GetType().Name + "]Message[" + error.Message);
            Exception flat = error;

            for(; flat.InnerException != null && !(flat is SocketException); flat = flat.InnerException)
            { }
            SocketException socketError = flat as SocketException;
            if(socketError != null)
                switch(socketError.SocketErrorCode)
                {
                    case SocketError.ConnectionRefused:
                        return String.Format("Connection to {0}:{1} was refused by the host.", Host, Port);
                    case SocketError.TimedOut:
                        return String.Format("Connection to {0}:{1} timed out after {2} second(s).", Host, Port, readTimeoutSecs);
                    case SocketError.HostNotFound:
                    case SocketError.NoData:
                        return Host + " could not be resolved by name service.";
                    case SocketError.NetworkUnreachable:
                    case SocketError.HostUnreachable:
                        return Host + " is unreachable from this system.";
                    default:
                        return String.Format("{0}:{1} failed with socket error {2}.", Host, Port, socketError.SocketErrorCode);
                }
            if(error is IOException && error.InnerException is SocketException
                && ((SocketException)error.InnerException).SocketErrorCode == SocketError.TimedOut)
                return String.Format("Connection to {0}:{1} timed out after {2} second(s).", Host, Port, readTimeoutSecs);
            if(error is AuthenticationException)
                return String.Format("TLS handshake with {0}:{1} failed: {2}", Host, Port, error.Message);
            return error.Message;
        }

        #endregion
        // separators accepted by ParseAddresses; RFC 5322 lists use the comma, semicolons and
        // line breaks are also accepted for clipboard convenience. Spaces are not listed here
        // because a display name contains them.
        private static readonly char[] ADDRESS_SEPARATORS = new[] { ',',
                                                            ';',
                                                            '\r',
                                                            '\n' };
    }
}
