/*
 * Tests session handling: versions, call logging, connecting and listing two devices, idle status,
 * wavelength calibration, trigger, exposure and gain settings, and error reporting. The logging
 * test redirects file descriptor 2 into a temporary file through libc dup, dup2 and open, then
 * restores it. AssertFails is shared with the acquisition tests. It expects an ArisException with
 * a given status whose message contains both the native text for that status and a detail string.
 */
using System.Runtime.InteropServices;

// The stand-in's device count comes from a process-wide variable and its log goes to the
// process's stderr, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Aris.Tests;

/// <summary>Sessions, devices and settings through <see cref="ArisSpectrometer"/>.</summary>
public class SessionTests
{
    [Fact]
    public void ReportsSdkAndApiVersion()
    {
        Assert.False(string.IsNullOrWhiteSpace(ArisSpectrometer.SdkVersion));
        Assert.True(ArisSpectrometer.ApiVersion > 0);
    }

    [Fact]
    public void LogsEachCallToStderrWhileEnabled()
    {
        var log = Path.GetTempFileName();
        // The current stderr is saved so it can be restored later; open needs no create flag
        // because GetTempFileName has already created the file.
        var saved = dup(2);
        var fd = open(log, 1 /* O_WRONLY */);
        // From this point, native writes to stderr go into the log file.
        dup2(fd, 2);
        try
        {
            using var spectrometer = new ArisSpectrometer();
            // Logging is on only around Connect, so the connect call appears in the log while the
            // later DeviceCount query must not.
            ArisSpectrometer.SetLogEnabled(true);
            spectrometer.Connect();
            ArisSpectrometer.SetLogEnabled(false);
            _ = spectrometer.DeviceCount;
        }
        finally
        {
            // Stderr is restored before the file is read, even if a call threw, and only then are
            // both descriptors closed.
            dup2(saved, 2);
            close(fd);
            close(saved);
        }
        var text = File.ReadAllText(log);
        Assert.Contains("aris_connect -> 0", text);
        Assert.DoesNotContain("aris_get_device_count", text);
    }

    [Fact]
    public void ConnectsAndListsEachDevice()
    {
        using var spectrometer = new ArisSpectrometer();
        spectrometer.Connect();
        Assert.Equal(2, spectrometer.DeviceCount);
        var first = spectrometer.GetDeviceInfo(0);
        var second = spectrometer.GetDeviceInfo(1);
        Assert.NotEqual(first.SerialNumber, second.SerialNumber);
        Assert.NotEqual(first.PixelCount, second.PixelCount);
        Assert.NotEqual(first.FirmwareVersion, second.FirmwareVersion);
        // StartPixel and EndPixel are inclusive; for example, 0 to 2047 spans 2048 pixels.
        Assert.Equal(first.PixelCount - 1, first.EndPixel - first.StartPixel);
        spectrometer.Disconnect();
        // After Disconnect, even reading a property throws, with status NotConnected.
        Assert.Equal(ArisStatus.NotConnected, Assert.Throws<ArisException>(() => spectrometer.DeviceCount).Status);
    }

    [Fact]
    public void ReportsIdleStatus()
    {
        using var spectrometer = new ArisSpectrometer();
        spectrometer.Connect();
        var status = spectrometer.GetDeviceStatus(1);
        Assert.Equal(DeviceState.Idle, status.State);
        Assert.Equal(0, status.AvailableSpectra);
    }

    [Fact]
    public void CalibratesEachPixel()
    {
        using var spectrometer = new ArisSpectrometer();
        spectrometer.Connect();
        for (var i = 0; i < spectrometer.DeviceCount; i++)
        {
            var wavelengths = spectrometer.GetWavelengths(i);
            Assert.Equal(spectrometer.GetDeviceInfo(i).PixelCount, wavelengths.Length);
            // The first wavelength lies between 200 and 1100 nm, and the last is no smaller than
            // the first.
            Assert.InRange(wavelengths[0], 200f, 1100f);
            Assert.InRange(wavelengths[^1], wavelengths[0], 1100f);
        }
        // Pixel 100 has different wavelengths on the two devices, so each device carries its own
        // calibration.
        Assert.NotEqual(spectrometer.GetWavelengths(0)[100], spectrometer.GetWavelengths(1)[100]);
    }

    [Fact]
    public void SetsAndReadsTriggerMode()
    {
        using var spectrometer = new ArisSpectrometer();
        spectrometer.Connect();
        spectrometer.SetTriggerMode(TriggerMode.FreeRunEdge);
        // The mode is set without a device index and read back from device 1, then from device 0;
        // the mode comes back as an int and is cast for the comparison.
        spectrometer.GetTriggerMode(1, out var mode, out var edge);
        Assert.Equal((TriggerMode.FreeRunEdge, 1), ((TriggerMode)mode, edge));
        spectrometer.SetTriggerMode(TriggerMode.External);
        spectrometer.GetTriggerMode(0, out mode, out edge);
        Assert.Equal((TriggerMode.External, 0), ((TriggerMode)mode, edge));
    }

    [Fact]
    public void AcceptsExposureDelayAndGain()
    {
        using var spectrometer = new ArisSpectrometer();
        spectrometer.Connect();
        // The test passes if these settings throw nothing; gain 8 is accepted here, while gain 9
        // is rejected in the error test.
        spectrometer.SetExposureParams(0, 5000, 4);
        spectrometer.SetDelayParams(0, 0);
        spectrometer.SetGain(1, 8);
    }

    [Fact]
    public void FailsWithStatusAndContextError()
    {
        using var spectrometer = new ArisSpectrometer();
        // Any device call before Connect fails with NotConnected.
        AssertFails(ArisStatus.NotConnected, "call aris_connect first", () => spectrometer.GetDeviceInfo(0));
        spectrometer.Connect();
        AssertFails(ArisStatus.InvalidArgument, "device index 5 out of range (2 devices)", () => spectrometer.GetDeviceStatus(5));
        AssertFails(ArisStatus.InvalidArgument, "gain 9", () => spectrometer.SetGain(0, 9));
        AssertFails(ArisStatus.InvalidArgument, "trigger mode 7", () => spectrometer.SetTriggerMode((TriggerMode)7));
        AssertFails(ArisStatus.InvalidArgument, "averaging 0", () => spectrometer.SetExposureParams(0, 1000, 0));
        // After Dispose, calls throw ObjectDisposedException rather than ArisException.
        spectrometer.Dispose();
        Assert.Throws<ObjectDisposedException>(() => spectrometer.Connect());
    }

    internal static void AssertFails(ArisStatus status, string detail, Action call)
    {
        var error = Assert.Throws<ArisException>(call);
        Assert.Equal(status, error.Status);
        // The native library supplies the text for each status code as a UTF-8 pointer, and the
        // message must contain that text as well as the detail.
        Assert.Contains(Marshal.PtrToStringUTF8(aris_status_text((int)status))!, error.Message);
        Assert.Contains(detail, error.Message);
    }

    [DllImport("aris.dll")] private static extern IntPtr aris_status_text(int status);
    /// <summary>
    /// These libc.so.6 imports tie the stderr test to Linux with glibc.
    /// </summary>
    [DllImport("libc.so.6")] private static extern int dup(int fd);
    [DllImport("libc.so.6")] private static extern int dup2(int from, int to);
    [DllImport("libc.so.6")] private static extern int close(int fd);
    [DllImport("libc.so.6")] private static extern int open(string path, int flags);
}
