/*
 * Exercises three helpers from the base class library through their public behaviour: a bounded
 * producer-consumer queue, a table of typed configuration items with defaults, and a string
 * cleaner named JPL. Each test drives its subject directly and checks the results. The queue test
 * coordinates with the queue's worker through two events, so the number of waiting items is known
 * at each enqueue.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Host;
using Xunit;

public class BaseClassTests
{
    [Fact]
    public void PCQueue_keeps_order_refuses_when_full_and_goes_on_after_an_exception()
    {
        var handled = new List<int>();
        var errors = new List<string>();
        using var started = new ManualResetEventSlim();
        using var gate = new ManualResetEventSlim();
        // Capacity 2: item 1 is taken off by the worker, so items 2 and 3 fill the queue and item
        // 4 is refused.
        using var queue = new PCQueue<int>("test", ThreadPriority.Normal, 2);
        queue.onException = (text, ex) => errors.Add(ex.Message);
        queue.onDequeued = item =>
        {
            started.Set();
            gate.Wait();
            if (item == 2) throw new InvalidOperationException("two");
            lock (handled) handled.Add(item);
        };

        Assert.True(queue.TryEnqueue(1));
        // Waiting until the worker holds item 1 and blocks on the gate ensures nothing is waiting
        // before items 2, 3 and 4 arrive. Without this wait, item 1 could still be queued, and
        // item 3 would be refused instead of item 4.
        Assert.True(started.Wait(5000));
        Assert.True(queue.TryEnqueue(2));
        Assert.True(queue.TryEnqueue(3));
        Assert.False(queue.TryEnqueue(4));
        gate.Set();

        // Polls for up to five seconds because the handler runs on the queue's own thread. Item 2
        // throws, so only 1 and 3 are added, which shows the worker goes on after an exception.
        for (var until = DateTime.Now.AddSeconds(5); handled.Count < 2 && DateTime.Now < until;) Thread.Sleep(10);
        Assert.Equal(new[] { 1, 3 }, handled);
        Assert.Equal(new[] { "two" }, errors);
    }

    [Fact]
    public void Items_answer_their_default_until_a_value_is_received()
    {
        var nd = new CPLLCSDKConfigurationItems();
        nd.addLong("Port", "Port", "System", 587, true);
        nd.addParameters("Defaults", "Defaults", new[] { "Subject", "Body" }, "", "a|b", false);

        Assert.False(nd.wasReceived("Port"));
        Assert.Equal(587, nd.getLong("Port"));
        // The default "a|b" read into 3 slots gives "a", "b" and an empty third slot.
        Assert.Equal(new[] { "a", "b", "" }, nd.getParameters("Defaults", 3));

        nd.setValue("Port", "not a number");
        nd.setValue("Defaults", "x|y|z|w");
        Assert.True(nd.wasReceived("Port"));
        // A value that is not a number still counts as received and reads as 0, not as the default
        // 587.
        Assert.Equal(0, nd.getLong("Port"));
        // A value with more parts than the count asked for comes back whole: four parts for a
        // count of 3.
        Assert.Equal(new[] { "x", "y", "z", "w" }, nd.getParameters("Defaults", 3));
        Assert.False(nd.getBool("Unknown"));
    }

    [Fact]
    public void JPL_drops_the_leading_number_and_the_same_number_at_the_end()
    {
        var strings = new SOLNOTECStrings();
        Assert.Equal("Button List (", strings.JPL("8136 Button List ("));
        Assert.Equal("There is no tracker", strings.JPL("7520There is no tracker7520"));
        Assert.Equal("Ends with 12", strings.JPL("34Ends with 12"));
        Assert.Equal("No number", strings.JPL("No number"));
    }
}
