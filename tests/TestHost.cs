// Plays the host for the tests, through the SDK stand-in, as the example program does.
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.SDK.Email;

sealed class TestHost : IDisposable
{
    public readonly DriverImplementationResources Resources = new();
    public readonly Extension Driver;

    public TestHost() => Driver = new Extension(new DriverControllerCreationArgs(), Resources);

    /// <summary>System settings for a server on port; more replaces or adds items.</summary>
    public static Dictionary<string, string> Settings(int port, params (string item, string value)[] more)
    {
        var settings = new Dictionary<string, string>
        {
            ["SMTP Server"] = "127.0.0.1", ["SMTP Port"] = port.ToString(), ["Secure"] = "None",
            ["From"] = "me@example.com", ["To"] = "you@example.com"
        };
        foreach (var (item, value) in more) settings[item] = value;
        return settings;
    }

    /// <summary>Applies the "Message" step (button n gets messages[n-1]), then "System".</summary>
    public ConfigurationItemErrors? Configure(Dictionary<string, string> system, params string[] messages)
    {
        Driver.Configuration.Apply("Message", messages.Select((m, i) => ($"Message {i + 1}", m)).ToDictionary(p => p.Item1, p => (DriverEntityValue?)new DriverEntityValue(p.m)));
        return Driver.Configuration.Apply("System", system.ToDictionary(p => p.Key, p => (DriverEntityValue?)new DriverEntityValue(p.Value)));
    }

    public object? Ui(string name) => Driver.UiProperties.TryGetValue(name, out var value) ? value.Value : null;

    /// <summary>True once a console line satisfies line.</summary>
    public bool Console(Func<string, bool> line, int seconds = 10)
    {
        for (var until = DateTime.Now.AddSeconds(seconds); DateTime.Now < until; Thread.Sleep(20))
            if (Resources.Console.Lines.Any(line)) return true;
        return false;
    }

    public void Dispose() => Driver.Dispose();
}
