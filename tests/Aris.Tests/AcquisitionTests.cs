/*
 * Exercises acquisition on a connected session: single frames checked against device info and the
 * host clock, measurements delivered by event until they end or are stopped, one batch per device,
 * dark subtraction, a run cut off by Disconnect, and calls that must fail. Each test opens its own
 * session through Connected and disposes it with using. Event handlers fill ConcurrentQueues
 * because events can arrive from another thread, and WaitFor polls until the asynchronous work is
 * done. Expected failures go through SessionTests.AssertFails, which checks both the status and
 * the message text.
 */
using System.Collections.Concurrent;
using static Aris.Tests.SessionTests;

namespace Aris.Tests;

/// <summary>Frames, measurements by event, batches and dark spectra through <see cref="ArisSpectrometer"/>.</summary>
public class AcquisitionTests
{
    /// <summary>
    /// SpinUntil returns false if the condition is still unmet after 10 seconds, which fails the
    /// test instead of letting it hang.
    /// </summary>
    private static void WaitFor(Func<bool> condition) =>
        Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(10)));

    /// <summary>
    /// The caller owns the returned session and must dispose it, which every test does with using.
    /// </summary>
    private static ArisSpectrometer Connected()
    {
        var spectrometer = new ArisSpectrometer();
        spectrometer.Connect();
        return spectrometer;
    }

    [Fact]
    public void AcquiresAFramePerDevice()
    {
        using var spectrometer = Connected();
        for (var i = 0; i < spectrometer.DeviceCount; i++)
        {
            var device = spectrometer.GetDeviceInfo(i);
            // The host time is read before and after the call, so the frame's device time can be
            // bounded on both sides.
            var before = DateTime.UtcNow;
            var frame = spectrometer.AcquireFrame(i, 2000, averaging: 2);
            var after = DateTime.UtcNow;
            Assert.Equal(device.SerialNumber, frame.SerialNumber);
            Assert.Equal(spectrometer.GetWavelengths(i), frame.Wavelengths);
            Assert.Equal(device.PixelCount, frame.Spectrum.Length);
            Assert.Equal((2000, 2, device.PixelCount), (frame.Info.ExposureTimeUs, frame.Info.Averaging, frame.Info.PixelCount));
            // LoadLevel must equal the spectrum maximum divided by 65535 to four decimal places;
            // for example, a maximum of 32767.5 gives 0.5.
            Assert.Equal(frame.Spectrum.Max() / 65535f, frame.Info.LoadLevel, 4);
            Assert.False(frame.Info.DarkSubtracted);
            // The device's time of day wraps with its 32-bit field of 10 µs units, up to twice a
            // day; the wraps are added back before it is compared with the host's clock.
            var time = frame.Info.DeviceLocalTime.ToUniversalTime();
            // One wrap is 100 ticks shifted left by 32, which is 2^32 × 10 µs, about 11.93 hours.
            // At most two wraps are added, and only while the time is still earlier than the lower
            // bound; the one-second margin on both sides allows for rounding between the two
            // clocks.
            for (var wraps = 0; wraps < 2 && time < before.AddSeconds(-1); wraps++)
                time += TimeSpan.FromTicks(100L << 32);
            Assert.InRange(time, before.AddSeconds(-1), after.AddSeconds(1));
        }
    }

    [Fact]
    public void DeliversMeasurementsByEventUntilStopped()
    {
        using var spectrometer = Connected();
        var received = new ConcurrentQueue<SpectrumReceivedEventArgs>();
        spectrometer.SpectrumReceived += (_, e) => received.Enqueue(e);
        spectrometer.StartMeasurement(1000, measureCount: 3);
        WaitFor(() => !spectrometer.IsMeasuring);
        // Three measurements on each of the two devices give six events, and exactly three of them
        // carry device 1's pixel count.
        Assert.Equal(6, received.Count);
        Assert.All(received, e => Assert.Equal(e.Wavelengths.Length, e.Spectrum.Length));
        Assert.Equal(3, received.Count(e => e.Spectrum.Length == spectrometer.GetDeviceInfo(1).PixelCount));

        // The large count keeps the run going, and waiting for more than six events proves that
        // new spectra are arriving before the state is checked.
        spectrometer.StartMeasurement(1000, measureCount: 100000);
        WaitFor(() => received.Count > 6);
        Assert.True(spectrometer.IsMeasuring);
        Assert.Equal(DeviceState.TakingSpectrum, spectrometer.GetDeviceStatus(0).State);
        spectrometer.StopMeasurement();
        // The count taken after StopMeasurement must not grow, even when a frame is acquired
        // afterwards, so no further events are raised once the run is stopped.
        var count = received.Count;
        Assert.False(spectrometer.IsMeasuring);
        spectrometer.AcquireFrame(0, 5000);
        Assert.Equal(count, received.Count);
    }

    [Fact]
    public void DeliversABatchPerDevice()
    {
        using var spectrometer = Connected();
        var batches = new ConcurrentQueue<BatchReceivedEventArgs>();
        spectrometer.BatchReceived += (_, e) => batches.Enqueue(e);
        spectrometer.StartBatchMeasurement(2000, collections: 60);
        // The first wait shows device 1 holding spectra during the run; once the run ends, none
        // are reported as available.
        WaitFor(() => spectrometer.GetDeviceStatus(1).AvailableSpectra > 0);
        WaitFor(() => !spectrometer.IsMeasuring);
        Assert.Equal(0, spectrometer.GetDeviceStatus(1).AvailableSpectra);
        Assert.Equal(2, batches.Count);
        foreach (var batch in batches)
        {
            Assert.Equal(60, batch.FrameCount);
            Assert.Equal(batch.Wavelengths.Length, batch.PixelCount);
            // Frames is one flat array of FrameCount × PixelCount values, so frame 59, the last,
            // starts at PixelCount × 59, and index 60 is out of range.
            Assert.Equal(batch.Frames.Skip(batch.PixelCount * 59), batch.GetFrame(59));
            Assert.Throws<ArgumentOutOfRangeException>(() => batch.GetFrame(60));
        }
    }

    [Fact]
    public void SubtractsTheDarkSpectrum()
    {
        using var spectrometer = Connected();
        // The dark spectrum uses the same 2000 and 4 arguments as the frames acquired below.
        spectrometer.TakeDarkSpectrum(2000, 4);
        spectrometer.SetSubtractDark(true);
        var subtracted = spectrometer.AcquireFrame(1, 2000, 4);
        Assert.True(subtracted.Info.DarkSubtracted);
        Assert.InRange(subtracted.Info.DarkAvg, 900f, 1100f);
        // The second argument, 1, matches the device that both frames come from.
        spectrometer.SetSubtractDark(false, 1);
        var raw = spectrometer.AcquireFrame(1, 2000, 4);
        Assert.False(raw.Info.DarkSubtracted);
        Assert.Equal(0f, raw.Info.DarkAvg);
        // The raw average minus the subtracted average should equal DarkAvg within ±5; for
        // example, a raw average of 1000, a subtracted average of 2 and a DarkAvg of 998 give 0.
        Assert.InRange(raw.Spectrum.Average() - subtracted.Spectrum.Average() - subtracted.Info.DarkAvg, -5, 5);
    }

    [Fact]
    public void ReportsAMeasurementCutOffByDisconnect()
    {
        using var spectrometer = Connected();
        var errors = new ConcurrentQueue<SpectrometerErrorEventArgs>();
        spectrometer.ErrorOccurred += (_, e) => errors.Enqueue(e);
        // With an external trigger and none arriving, each device stays in WaitingForTrigger until
        // Disconnect interrupts it.
        spectrometer.SetTriggerMode(TriggerMode.External);
        spectrometer.StartMeasurement(1000);
        Assert.Equal(DeviceState.WaitingForTrigger, spectrometer.GetDeviceStatus(1).State);
        spectrometer.Disconnect();
        // The errors must come from two distinct serial numbers, and every message must mention
        // the disconnect.
        Assert.Equal(2, errors.Select(e => e.SerialNumber).Distinct().Count());
        Assert.All(errors, e => Assert.Contains("disconnected", e.Message));
        Assert.False(spectrometer.IsMeasuring);
    }

    [Fact]
    public void FailsAcquisitionsThatCannotRun()
    {
        using var spectrometer = Connected();
        AssertFails(ArisStatus.InvalidState, "no dark spectrum", () => spectrometer.SetSubtractDark(true, 0));
        AssertFails(ArisStatus.InvalidArgument, "exposure 0 us", () => spectrometer.StartMeasurement(0));
        // An exposure of 100000 µs (100 ms) cannot finish within a 10 ms timeout.
        AssertFails(ArisStatus.Timeout, "beyond its bound", () => spectrometer.AcquireFrame(0, 100000, timeoutMs: 10));
        spectrometer.SetTriggerMode(TriggerMode.External);
        AssertFails(ArisStatus.Timeout, "no trigger", () => spectrometer.AcquireFrame(0, 1000, timeoutMs: 20));
        // While this triggered run is waiting, single frames and dark spectra are both refused
        // with InvalidState.
        spectrometer.StartMeasurement(1000);
        AssertFails(ArisStatus.InvalidState, "measurement is running", () => spectrometer.AcquireFrame(0, 1000));
        AssertFails(ArisStatus.InvalidState, "measurement is running", () => spectrometer.TakeDarkSpectrum(1000));
    }
}
