// A real SMTP server (the SmtpServer package) on 127.0.0.1, keeping what it receives.
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

sealed class TestSmtpServer : IDisposable
{
    /// <summary>
    /// The port listened on: the one given, or a free one found at construction when the port
    /// argument is 0.
    /// </summary>
    public readonly int Port;
    readonly BlockingCollection<Mail> received = new();
    readonly CancellationTokenSource stop = new();

    public TestSmtpServer(Func<string, string, bool>? login = null, bool certificate = false, bool implicitTls = false, int port = 0)
    {
        // Giving a port lets a test start a server where an earlier connection was refused.
        Port = port == 0 ? FreePort() : port;
        var options = new SmtpServerOptionsBuilder().ServerName("localhost").Endpoint(endpoint =>
        {
            // Unsecure authentication lets login run over plain connections; IsSecure makes the
            // endpoint use TLS from the first byte.
            endpoint.Endpoint(new IPEndPoint(IPAddress.Loopback, Port)).AllowUnsecureAuthentication(true).IsSecure(implicitTls);
            if (certificate) endpoint.Certificate(SelfSigned());
        }).Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(new Store(received));
        if (login != null) services.Add(new DelegatingUserAuthenticator(login));
        // The server runs in the background until stop is cancelled. The loop below waits up to
        // five seconds for the port to appear among active listeners, so tests do not connect too
        // early.
        _ = new SmtpServer.SmtpServer(options, services).StartAsync(stop.Token);
        var listeners = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
        for (var until = DateTime.Now.AddSeconds(5); !listeners.GetActiveTcpListeners().Any(e => e.Port == Port) && DateTime.Now < until;)
            Thread.Sleep(20);
    }

    public static int FreePort()
    {
        // Port 0 lets the system choose a free port. The listener is stopped at once, so the port
        // is released but not reserved.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static X509Certificate2 SelfSigned()
    {
        var request = new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Valid from a day before now to a day after now.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    /// <summary>The next message received, or null after the timeout.</summary>
    public Mail? Next(int seconds = 10) => received.TryTake(out var mail, TimeSpan.FromSeconds(seconds)) ? mail : null;

    /// <summary>
    /// Cancelling stops the server; messages already received stay in the collection.
    /// </summary>
    public void Dispose() => stop.Cancel();

    sealed class Store(BlockingCollection<Mail> received) : MessageStore
    {
        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            // Recipients come from the envelope, not from the headers, and the raw message is read
            // as UTF-8.
            received.Add(new Mail(transaction.To.Select(to => $"{to.User}@{to.Host}").ToList(), Encoding.UTF8.GetString(buffer.ToArray())));
            return Task.FromResult(SmtpResponse.Ok);
        }
    }
}

/// <summary>A received message: envelope recipients, headers and the base64 body decoded.</summary>
sealed record Mail(List<string> Recipients, string Raw)
{
    /// <summary>
    /// The headers end at the first blank line.
    /// </summary>
    string Head => Raw.Substring(0, Raw.IndexOf("\r\n\r\n"));

    /// <summary>
    /// Folded header lines are joined before the search. The first matching header wins, and the
    /// result is null if none matches.
    /// </summary>
    public string? Header(string name) => Head.Replace("\r\n ", " ").Split("\r\n")
        .Where(line => line.StartsWith(name + ": ")).Select(line => line.Substring(name.Length + 2)).FirstOrDefault();

    /// <summary>
    /// The body starts after the blank line's four characters; its line breaks are removed before
    /// base64 decoding.
    /// </summary>
    public string Body => Encoding.UTF8.GetString(Convert.FromBase64String(Raw.Substring(Head.Length + 4).Replace("\r\n", "")));
}
