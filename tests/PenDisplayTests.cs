using System;
using System.Windows.Forms;
using SigUtil;
using Xunit;

// It sets environment variables, which other threads must not read meanwhile: it runs alone.
[CollectionDefinition("Environment", DisableParallelization = true)]
public class EnvironmentCollection { }

[Collection("Environment")]
public class PenDisplayTests
{
    [Fact]
    public void FindsThePenDisplayWhenTheDeviceIsPresent()
    {
        Screen[] screens = Screen.AllScreens;
        Screen screen = screens[screens.Length - 1];
        var display = new PenDisplay();
        try
        {
            // The variables are set after PenDisplay is built and cleared later on the same
            // instance, so both properties are read at each call, not cached.
            Environment.SetEnvironmentVariable("GEMVIEW_PRESENT", "1");
            Environment.SetEnvironmentVariable("GEMVIEW_REMOTE", "true");
            Assert.True(display.IsPenDisplayConnected());
            Assert.True(display.IsRemoteEnvironment);
            Assert.Equal("Pen display stand-in", display.GemViewManufacturerName);
            Assert.Equal("STANDIN-" + screen.DeviceName, display.GemViewUniqueID);
            Assert.Equal(screens.Length - 1, display.GemViewMonitorNumber);
            Assert.Equal(screen.Bounds, display.GemViewDisplayBounds);
            Assert.Equal(screen.WorkingArea, display.GemViewDisplayWorkingArea);
            Assert.Equal(screens.Length - 1, display.GetTDMonitorNumber());
            Assert.Equal(screen.Bounds, display.GetTDDisplayBounds());

            Environment.SetEnvironmentVariable("GEMVIEW_PRESENT", null);
            Environment.SetEnvironmentVariable("GEMVIEW_REMOTE", null);
            Assert.False(display.IsPenDisplayConnected());
            Assert.False(display.IsRemoteEnvironment);
        }
        finally
        {
            // Clearing again in finally leaves the variables unset even when an assertion fails.
            Environment.SetEnvironmentVariable("GEMVIEW_PRESENT", null);
            Environment.SetEnvironmentVariable("GEMVIEW_REMOTE", null);
        }
    }
}
