using SOLNOTEC.Support;
using Xunit;

public class SmtpClientTests
{
    static SOLNOTECSmtp Client(int port, SOLNOTECSmtpSecurity security = SOLNOTECSmtpSecurity.Auto) =>
        new() { Host = "127.0.0.1", Port = port, Security = security, connectTimeout = 5, timeout = 5 };

    [Fact]
    public void Send_without_login_arrives_with_headers_and_base64_body()
    {
        using var server = new TestSmtpServer();
        var smtp = Client(server.Port);

        // The carriage return in the subject is expected as a space and the bare newline in the
        // body as CRLF. Priority -1 is expected as X-Priority 5.
        bool sent = smtp.Send(new SOLNOTECSmtpMessage
        {
            From = "me@example.com", FromName = "Me", To = { "a@example.com", "b@example.com" },
            Subject = "Hello\rthere", Body = "first\nsecond", Priority = -1
        });

        // Passing lastError as the assertion message shows the client's reason if the send fails.
        Assert.True(sent, smtp.lastError);
        var mail = server.Next()!;
        Assert.Equal(new[] { "a@example.com", "b@example.com" }, mail.Recipients);
        Assert.Equal("\"Me\" <me@example.com>", mail.Header("From"));
        Assert.Equal("a@example.com, b@example.com", mail.Header("To"));
        Assert.Equal("Hello there", mail.Header("Subject"));
        Assert.Equal("5", mail.Header("X-Priority"));
        Assert.Equal("first\r\nsecond", mail.Body);
        Assert.False(smtp.lastEncrypted);
    }

    [Fact]
    public void Login_accepted_and_refused()
    {
        using var server = new TestSmtpServer(login: (user, password) => user == "user" && password == "secret");
        // Security None leaves TLS out, so only the login is under test.
        var smtp = Client(server.Port, SOLNOTECSmtpSecurity.None);
        smtp.Username = "user";
        smtp.Password = "secret";
        Assert.True(smtp.Check(), smtp.lastError);
        Assert.False(smtp.loginRefused);

        smtp.Password = "wrong";
        // A refused login sets loginRefused and leaves a lastError starting with the 535 reply,
        // and nothing is delivered.
        Assert.False(smtp.Send(new SOLNOTECSmtpMessage { From = "me@example.com", To = { "a@example.com" } }));
        Assert.True(smtp.loginRefused);
        Assert.StartsWith("535", smtp.lastError);
        Assert.Null(server.Next(1));
    }

    [Fact]
    public void Closed_port_is_named_in_lastError()
    {
        // A port that was just freed has no listener, so the connection is refused, and this is
        // not counted as a login refusal.
        var smtp = Client(TestSmtpServer.FreePort());
        Assert.False(smtp.Check());
        Assert.Contains("refused", smtp.lastError);
        Assert.False(smtp.loginRefused);
    }

    [Fact]
    public void Tls_failures_are_named_in_lastError()
    {
        bool loginSent = false;
        using (var plain = new TestSmtpServer(login: (user, password) => loginSent = true))
        {
            // Against a plain server without STARTTLS, StartTls fails. Auto with a username set
            // fails the same way, and the login is never sent.
            var smtp = Client(plain.Port, SOLNOTECSmtpSecurity.StartTls);
            Assert.False(smtp.Check());
            Assert.Equal("The server does not advertise STARTTLS.", smtp.lastError);
            smtp = Client(plain.Port);
            smtp.Username = "user";
            Assert.False(smtp.Check());
            Assert.Equal("The server does not advertise STARTTLS.", smtp.lastError);
            Assert.False(loginSent);
        }
        using (var starttls = new TestSmtpServer(certificate: true))
        {
            // This server offers STARTTLS with a self-signed certificate. Auto tries it, the
            // handshake fails, and the message names host and port.
            var smtp = Client(starttls.Port);
            Assert.False(smtp.Check());
            Assert.StartsWith($"TLS handshake with 127.0.0.1:{starttls.Port} failed", smtp.lastError);
        }
        using (var tls = new TestSmtpServer(certificate: true, implicitTls: true))
        {
            // The same certificate on a server speaking TLS from the start.
            var smtp = Client(tls.Port, SOLNOTECSmtpSecurity.Tls);
            Assert.False(smtp.Check());
            Assert.StartsWith("TLS handshake", smtp.lastError);
        }
    }

    [Fact]
    public void ParseAddresses_splits_reduces_and_drops_repeats()
    {
        // Blank input gives an empty list.
        Assert.Empty(SOLNOTECSmtp.ParseAddresses("  "));
        Assert.Equal(new[] { "a@example.com", "b@example.com", "c@example.com" },
            SOLNOTECSmtp.ParseAddresses("Ann <a@example.com>; b@example.com,\r\nA@EXAMPLE.COM 'c@example.com'"));
    }

    [Fact]
    public void IsValidAddress_needs_one_at_and_a_dotted_domain()
    {
        Assert.True(SOLNOTECSmtp.IsValidAddress("a.b@mail.example.com"));
        // Each bad address is passed as the assertion message, so a failing case names itself.
        foreach (var bad in new[] { "", "ab.example.com", "@example.com", "a@b@example.com", "a b@example.com", "a@localhost", "a@example.", "a@example..com", "a@.com" })
            Assert.False(SOLNOTECSmtp.IsValidAddress(bad), bad);
    }

    [Fact]
    public void ParseSecurity_maps_texts_and_falls_back_to_Auto()
    {
        Assert.Equal(SOLNOTECSmtpSecurity.StartTls, SOLNOTECSmtp.ParseSecurity("STARTTLS"));
        // Surrounding spaces are trimmed, and "SSL" maps to Tls.
        Assert.Equal(SOLNOTECSmtpSecurity.Tls, SOLNOTECSmtp.ParseSecurity(" SSL "));
        Assert.Equal(SOLNOTECSmtpSecurity.None, SOLNOTECSmtp.ParseSecurity("None"));
        Assert.Equal(SOLNOTECSmtpSecurity.Auto, SOLNOTECSmtp.ParseSecurity("whatever"));
        // Unknown text and null both fall back to Auto.
        Assert.Equal(SOLNOTECSmtpSecurity.Auto, SOLNOTECSmtp.ParseSecurity(null));
    }
}
