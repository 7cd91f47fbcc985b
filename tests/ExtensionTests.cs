/*
 * Drives the email extension end to end through TestHost, which applies the "Message"
 * configuration step and then the "System" step, against a local SMTP server that keeps what
 * arrives. The tests cover the notes Configure returns, the login check, the buttons published as
 * actions and UI properties, the mail a press sends, the default message sent after configuration,
 * the debugging trace, UI open and refresh, and disposal. Several checks wait with a timeout on
 * the server or on console lines rather than reading once.
 */
using SOLNOTEC.Support;
using Xunit;

public class ExtensionTests
{
    [Fact]
    public void Configure_notes_a_bad_From_or_To_and_builds_no_buttons()
    {
        using var host = new TestHost();
        int port = TestSmtpServer.FreePort();

        // Notes come back keyed by item name, and only the faulty item appears.
        var notes = host.Configure(TestHost.Settings(port, ("From", "not an address")), "Alarm");
        Assert.Equal(new[] { "From" }, notes!.Errors.Keys);
        // An empty From with no SMTP username gets a prompt asking for an address.
        notes = host.Configure(TestHost.Settings(port, ("From", ""), ("SMTP Username", "")));
        Assert.Equal("Please specify an email address...", notes!.Errors["From"]);
        // A To holding only separators yields no address and is refused. In the next call, one bad
        // address among good ones also rejects the whole To item.
        notes = host.Configure(TestHost.Settings(port, ("To", " ; ")));
        Assert.Equal(new[] { "To" }, notes!.Errors.Keys);
        notes = host.Configure(TestHost.Settings(port, ("To", "you@example.com; nobody")));
        Assert.Equal(new[] { "To" }, notes!.Errors.Keys);

        // After four rejected configurations, no action was published and IsConfigured stays
        // false.
        Assert.Empty(host.Driver.Actions);
        Assert.False(host.Driver.IsConfigured);
    }

    [Fact]
    public void Configure_checks_the_server_login_and_logs_an_unreachable_server()
    {
        using (var server = new TestSmtpServer(login: (user, password) => password == "secret"))
        using (var host = new TestHost())
        {
            // A wrong password is noted against both the username and the password. The keys are
            // sorted before comparing, so the dictionary's order does not matter.
            var notes = host.Configure(TestHost.Settings(server.Port, ("SMTP Username", "user"), ("SMTP Password", "wrong")), "Alarm");
            Assert.Equal(new[] { "SMTP Password", "SMTP Username" }, notes!.Errors.Keys.Order());
            Assert.Empty(host.Driver.Actions);

            // Null means no notes; the accepted login lets the single message become the action
            // "Message 1".
            Assert.Null(host.Configure(TestHost.Settings(server.Port, ("SMTP Username", "user"), ("SMTP Password", "secret"))));
            Assert.Equal(new[] { "Message 1" }, host.Driver.Actions);
        }
        using (var host = new TestHost())
        {
            int closed = TestSmtpServer.FreePort();
            // An unreachable server does not block configuration, since the notes are null. The
            // error log records it, naming the address and port that refused.
            Assert.Null(host.Configure(TestHost.Settings(closed), "Alarm"));
            Assert.Contains(host.Resources.ErrorLog.Lines, line => line.Contains($"smtp:Connection to 127.0.0.1:{closed} was refused"));
        }
    }

    [Fact]
    public void Good_settings_build_the_buttons_and_publish_them_to_the_UI()
    {
        using var server = new TestSmtpServer();
        using var host = new TestHost();

        // The empty second message leaves a gap: buttons 1 and 3 become actions, and button 2 is
        // published as not visible.
        Assert.Null(host.Configure(TestHost.Settings(server.Port), "Alarm", "", "Doorbell"));

        Assert.True(host.Driver.IsConfigured);
        Assert.Equal(new[] { "Message 1", "Message 3" }, host.Driver.Actions);
        Assert.Equal("Alarm", host.Ui("Message 1.Label"));
        Assert.Equal(true, host.Ui("Message 1.Visible"));
        Assert.Equal(false, host.Ui("Message 2.Visible"));
        Assert.Equal("Doorbell", host.Ui("Message 3.Label"));
    }

    [Fact]
    public void Press_sends_the_buttons_email()
    {
        using var server = new TestSmtpServer();
        using var host = new TestHost();
        // Message fields are separated by "|". The assertions below read them as title, an empty
        // field, subject, body, priority and recipients.
        host.Configure(TestHost.Settings(server.Port, ("From Name", "House")),
            "Alarm||Door open|The front door is open|high|guard@example.com; owner@example.com", "Doorbell||||low");

        Assert.True(host.Driver.Press("Message 1"));
        var mail = server.Next()!;
        // From Name is quoted ahead of the From address.
        Assert.Equal("\"House\" <me@example.com>", mail.Header("From"));
        Assert.Equal("guard@example.com, owner@example.com", mail.Header("To"));
        Assert.Equal("Door open", mail.Header("Subject"));
        Assert.Equal("The front door is open", mail.Body);
        Assert.Equal("1", mail.Header("X-Priority"));

        // Doorbell has empty subject, body and recipients, so the title serves as subject and
        // body, and the system To serves as recipient. "high" gives X-Priority 1 and "low" gives
        // 5.
        Assert.True(host.Driver.Press("Message 2"));
        mail = server.Next()!;
        Assert.Equal(new[] { "you@example.com" }, mail.Recipients);
        Assert.Equal("Doorbell", mail.Header("Subject"));
        Assert.Equal("Doorbell", mail.Body);
        Assert.Equal("5", mail.Header("X-Priority"));
    }

    [Fact]
    public void Form_labels_match_what_the_driver_reads()
    {
        using var server = new TestSmtpServer();
        using var host = new TestHost();
        // Keyed by item name, so the choices of "Message 1" give the order of the fields in a
        // message line.
        var form = host.Driver.Configuration.Items.ToDictionary(item => item.Name);
        var typed = new Dictionary<string, string> { ["Title"] = "Alarm", ["Subject"] = "Door open", ["Body"] = "Open", ["To"] = "guard@example.com" };

        // Builds the message line from the form's own labels. Each label found in typed supplies
        // its value and any other label an empty field, so this test still holds if the field
        // order changes.
        host.Configure(TestHost.Settings(server.Port), string.Join("|", form["Message 1"].Choices.Select(label => typed.GetValueOrDefault(label, ""))));
        host.Driver.Press("Message 1");

        var mail = server.Next()!;
        Assert.Equal("Door open", mail.Header("Subject"));
        Assert.Equal(new[] { "guard@example.com" }, mail.Recipients);
        Assert.Equal("Subject", form["Defaults"].Choices[0]);
        // The Secure choices must parse to members that together cover the enum, with Auto first.
        var secure = form["Secure"].Choices.Select(SOLNOTECSmtp.ParseSecurity).ToArray();
        Assert.Equal(SOLNOTECSmtpSecurity.Auto, secure[0]);
        Assert.Equal(Enum.GetValues<SOLNOTECSmtpSecurity>().Order(), secure.Order());
    }

    [Fact]
    public void Default_message_is_queued_after_configuration()
    {
        using var server = new TestSmtpServer();
        using var host = new TestHost();

        // Prompt When Needed enables the default message. Its fields "Check in|All is well|high"
        // arrive as subject, body and priority 1.
        host.Configure(TestHost.Settings(server.Port, ("Prompt When Needed", "true"), ("Defaults", "Check in|All is well|high")));

        var mail = server.Next()!;
        Assert.Equal("Check in", mail.Header("Subject"));
        Assert.Equal("All is well", mail.Body);
        Assert.Equal("1", mail.Header("X-Priority"));
        // A second wait of one second finds nothing, so the default message is sent once.
        Assert.Null(server.Next(1));
    }

    [Fact]
    public void Failed_default_message_goes_out_at_once_after_an_ordinary_message()
    {
        // The port is free but nothing listens on it yet, so sending the default message fails at
        // first.
        int port = TestSmtpServer.FreePort();
        using var host = new TestHost();
        host.Configure(TestHost.Settings(port, ("Prompt When Needed", "true"), ("Defaults", "Check in")), "Alarm");
        // A console line ending in ":startDeferring:0" is awaited before the failure is checked in
        // the error log.
        Assert.True(host.Console(line => line.EndsWith(":startDeferring:0")));
        Assert.Contains(host.Resources.ErrorLog.Lines, line => line.Contains("Failed to send message with subject SOLNOTEC.SDK.Email.Extension | SMTP"));

        // A server started later on the same port makes sending possible. The press sends Alarm,
        // and the failed default message follows within five seconds.
        using var server = new TestSmtpServer(port: port);
        host.Driver.Press("Message 1");
        Assert.Equal("Alarm", server.Next()!.Header("Subject"));
        Assert.Equal("Check in", server.Next(5)!.Header("Subject"));
    }

    [Fact]
    public void Debugging_switch_turns_the_SMTP_trace_on_and_off()
    {
        using var server = new TestSmtpServer();
        using var host = new TestHost();
        host.Configure(TestHost.Settings(server.Port), "Alarm");
        // Counts SMTP trace lines. The console keeps every line, so each check compares running
        // totals: 0, then 1, then still 1.
        int Traced() => host.Resources.Console.Lines.Count(line => line.StartsWith("▶-[SOLNOTECSmtp.Send]"));
        void Send(int count)
        {
            host.Driver.Press("Message 1");
            server.Next();
            // Waits until the success lines reach the running total, so the trace count is read
            // only after that send finished.
            Assert.True(host.Console(_ => host.Resources.Console.Lines.Count(line => line.EndsWith(":sendMessage:Alarm:success")) == count));
        }

        Send(1);
        Assert.Equal(0, Traced());
        host.Driver.SwitchDebugging(true);
        Send(2);
        Assert.Equal(1, Traced());
        host.Driver.SwitchDebugging(false);
        Send(3);
        Assert.Equal(1, Traced());
    }

    [Fact]
    public void UI_shows_the_labels_on_open_and_refresh()
    {
        using var server = new TestSmtpServer();
        using var host = new TestHost();
        host.Configure(TestHost.Settings(server.Port), "Alarm", "Doorbell");

        // OpenUI clears the published properties first, so these values are the ones the driver
        // publishes on open.
        host.Driver.OpenUI();
        Assert.Equal("Alarm", host.Ui("Message 1.Label"));
        Assert.Equal("Doorbell", host.Ui("Message 2.Label"));
        Assert.Equal(false, host.Ui("Message 3.Visible"));
        Assert.Equal("standard", host.Ui("Message.Cover"));

        // After a refresh, the second button is still published as visible.
        host.Driver.RefreshUI();
        Assert.Equal(true, host.Ui("Message 2.Visible"));
    }

    [Fact]
    public void Dispose_stops_presses_and_sends()
    {
        using var server = new TestSmtpServer();
        var host = new TestHost();
        host.Configure(TestHost.Settings(server.Port), "Alarm");

        // Disposed after configuration. Afterwards the press is refused, no action remains, and no
        // mail arrives within one second.
        host.Dispose();

        Assert.False(host.Driver.Press("Message 1"));
        Assert.Empty(host.Driver.Actions);
        Assert.Null(server.Next(1));
    }
}
