// Example host: plays Crestron Home's part for the email extension, through the SDK stand-in in
// stubs/. It creates the driver, applies the "Message" and "System" steps, opens the UI, presses
// buttons, waits for each send's outcome in the host's console and disposes the driver.
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.SDK.Email;
using System.Text.RegularExpressions;

// Options are read in flag/value pairs and sorted into "System" step values, "Message" step
// values, button presses and timing settings. The Extension is then driven as a host would drive
// it. Every console line it writes is echoed, and each line that reports a sendMessage outcome
// releases a semaphore. The host waits on that semaphore once per expected send.
var flags = new Dictionary<string, string>
{
    ["--server"] = "SMTP Server", ["--port"] = "SMTP Port", ["--username"] = "SMTP Username",
    ["--password"] = "SMTP Password", ["--secure"] = "Secure", ["--from"] = "From", ["--from-name"] = "From Name",
    ["--to"] = "To", ["--prompt"] = "Prompt When Needed", ["--defaults"] = "Defaults"
};
var system = new Dictionary<string, DriverEntityValue?>();
var message = new Dictionary<string, DriverEntityValue?>();
var presses = new List<string>();
string? debug = null;
int wait = 30, hold = 0;
bool form = args.Contains("--form");
// The loop steps by two because every option takes a value; "--form" takes none, so i-- makes it
// step by one. A last lone argument is skipped, though "--form" is still caught by args.Contains.
for (int i = 0; i + 1 < args.Length; i += 2)
{
    string value = args[i + 1];
    // For "--message Subject=Hi" the item is "Message Subject" with "Hi". With no "=", IndexOf
    // gives -1, so the whole text is both name and value.
    if (flags.TryGetValue(args[i], out string? item)) system[item] = new DriverEntityValue(value);
    else if (args[i] == "--message") message[$"Message {value.Split('=')[0]}"] = new DriverEntityValue(value.Substring(value.IndexOf('=') + 1));
    else if (args[i] == "--press") presses.Add($"Message {value}");
    else if (args[i] == "--debug") debug = value;
    else if (args[i] == "--wait") wait = int.Parse(value);
    else if (args[i] == "--hold") hold = int.Parse(value);
    else if (args[i] == "--form") i--;
    else { Console.Error.WriteLine($"unknown option {args[i]}: see README.md"); return 2; }
}

var resources = new DriverImplementationResources();
using var outcome = new SemaphoreSlim(0);
resources.Console.Written += line =>
{
    Console.WriteLine($"console | {line}");
    // The pattern matches ":sendMessage:" followed later by ":success" or ":failed: ", so other
    // trace lines release nothing.
    if (Regex.IsMatch(line, ":sendMessage:.*:(success|failed: )")) outcome.Release();
};
resources.ErrorLog.Written += line => Console.WriteLine($"error   | {line}");

var driver = new Extension(new DriverControllerCreationArgs(), resources);
if (form)
    foreach (var item in driver.Configuration.Items)
        Console.WriteLine($"form    | {item.Step}: {item.Name} [{string.Join("|", item.Choices ?? [])}] default \"{item.Default}\""
            + (item.Required ? " required" : "") + (item.Secret ? " secret" : "") + (string.IsNullOrEmpty(item.Example) ? "" : $" e.g. {item.Example}"));
driver.DefinitionChanged += (sender, e) => Console.WriteLine($"host    | actions: {string.Join(", ", driver.Actions)}");
// Message is applied first, then System. The controller merges every step's values so far, so the
// System apply also receives the message values.
foreach (var (step, values) in new[] { ("Message", message), ("System", system) })
{
    var notes = driver.Configuration.Apply(step, values);
    Console.WriteLine($"host    | {step}: {(notes == null ? "no notes" : string.Join("; ", notes.Errors.Select(n => $"{n.Key}: {n.Value}")))}");
}

driver.OpenUI();
var ui = driver.UiProperties;
// [..^8] drops ".Visible", so "Message 1.Visible" gives "Message 1".
foreach (var shown in ui.Where(p => p.Key.EndsWith(".Visible") && Equals(p.Value.Value, true)).OrderBy(p => p.Key))
    Console.WriteLine($"host    | UI shows {shown.Key[..^8]}: {ui[shown.Key[..^8] + ".Label"].Value}");

if (debug != null) driver.SwitchDebugging(debug == "on");
int expected = driver.IsConfigured && driver.nd.getBool("Prompt When Needed") ? 1 : 0;
foreach (string press in presses)
{
    bool accepted = driver.Press(press);
    Console.WriteLine($"host    | press {press}: {(accepted ? "accepted" : "no such action")}");
    if (accepted) expected++;
}
// The waits stop at the first timeout, so later outcomes are not awaited.
for (int n = 0; n < expected; n++)
    if (!outcome.Wait(TimeSpan.FromSeconds(wait)))
    {
        Console.WriteLine($"host    | no outcome after {wait} s");
        break;
    }
// Waiting hold seconds before Dispose leaves time for late console output to be echoed.
Thread.Sleep(TimeSpan.FromSeconds(hold));
driver.Dispose();
Console.WriteLine("host    | disposed");
return 0;
