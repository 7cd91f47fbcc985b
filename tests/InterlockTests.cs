/*
 * Checks an interlocked list of mode buttons attached to the email extension. One mode at a time
 * is shown as selected, set either by name through setMode or by a press on its button. Modes
 * builds the list in a fixed order: link to the driver, configure the button labels, read
 * attributes, establish actions and events, then initialize.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Xunit;

public class InterlockTests
{
    /// <summary>A mode list on an existing email extension, configured through the host.</summary>
    static CPLLCSDKDeviceListInterlock Modes(TestHost host)
    {
        // Three buttons, Mode 1 to Mode 3, whose labels come from the configuration applied two
        // lines below.
        var modes = new CPLLCSDKDeviceListInterlock(host.Driver, new SOLNOTECListButtonsDevice { Name = "Modes" }, "Mode", 3);
        modes.Link();
        host.Configure(new() { ["Mode 1"] = "Day", ["Mode 2"] = "Night", ["Mode 3"] = "Away" });
        modes.RetrieveAttributes();
        modes.establishActions();
        modes.establishEvents();
        modes.handleInitialization();
        return modes;
    }

    [Fact]
    public void SetMode_and_a_press_select_one_button()
    {
        using var host = new TestHost();
        var modes = Modes(host);
        // Before any mode is set, Current is empty.
        Assert.Equal("", modes.Current);

        modes.setMode("Night");
        Assert.Equal("Night", modes.Current);
        Assert.Equal(true, host.Ui("Mode 2.Selected"));

        Assert.True(host.Driver.Press("Mode 3"));
        Assert.Equal("Away", modes.Current);
        Assert.Equal(false, host.Ui("Mode 2.Selected"));
        Assert.Equal(true, host.Ui("Mode 3.Selected"));
    }

    [Fact]
    public void A_mode_that_names_no_button_selects_none()
    {
        using var host = new TestHost();
        var modes = Modes(host);
        modes.setMode("Day");

        // A name matching no label clears the selection instead of keeping Day.
        modes.setMode("Holiday");

        Assert.Equal("", modes.Current);
        Assert.Equal(false, host.Ui("Mode 1.Selected"));
    }
}
