/*
 * Prints the SDK and C API versions, connects, then takes one frame from each device at exposure
 * 5000 µs averaged 4 times. For each frame it reports the highest pixel's counts and wavelength,
 * followed by the acquisition details that come back with the frame.
 */
using Aris;

// Connects, lists the spectrometers and acquires one frame from each.
Console.WriteLine($"SDK {ArisSpectrometer.SdkVersion}, C API {ArisSpectrometer.ApiVersion}");
using var spectrometer = new ArisSpectrometer();
spectrometer.Connect();
for (var i = 0; i < spectrometer.DeviceCount; i++)
{
    Console.WriteLine($"Device {i}: {spectrometer.GetDeviceInfo(i)}");
    var frame = spectrometer.AcquireFrame(i, exposureUs: 5000, averaging: 4);
    // IndexOf finds the first pixel holding the maximum, and the same index then picks the
    // wavelength, so Spectrum and Wavelengths line up pixel for pixel.
    var peak = Array.IndexOf(frame.Spectrum, frame.Spectrum.Max());
    var info = frame.Info;
    Console.WriteLine($"  peak {frame.Spectrum[peak]:F0} counts at {frame.Wavelengths[peak]:F1} nm; " +
        $"exposure {info.ExposureTimeUs} us x {info.Averaging}, load {info.LoadLevel:P1}, " +
        $"{info.SensorTemperature:F1} °C, readout noise {info.ReadoutNoise:F1}, " +
        $"flags 0x{info.ErrorFlags:X}, device day {info.DeviceDateDays} time {info.DeviceTime10Us} x 10 us");
}
