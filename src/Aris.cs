/*
 * Wraps a native spectrometer SDK context in a managed class. ArisSpectrometer creates one native
 * context in its constructor and passes it to each ArisNative call. Each native status goes
 * through Check, which throws ArisException when the status is negative. Device, status and frame
 * data arrive as native structs and are copied into the managed info objects. Asynchronous
 * measurements hand the SDK the three delegate fields; the SDK calls them later, and they copy the
 * unmanaged arrays and raise the .NET events. Dispose stops, disconnects and destroys the context
 * once; afterwards ThrowIfDisposed makes the instance methods and properties throw
 * ObjectDisposedException.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Aris;

/// <summary>对应 aris.h 中的 aris_status 值。</summary>
public enum ArisStatus : int
{
    /// <summary>
    /// Check treats any status of zero or above as success, so only negative codes become
    /// exceptions.
    /// </summary>
    Ok = 0,
    InvalidArgument = -1,
    NoDevice = -2,
    NotConnected = -3,
    InvalidState = -4,
    Timeout = -5,
    DeviceError = -6,
    Communication = -7,
    BufferTooSmall = -8,
    NotSupported = -9,
    /// <summary>
    /// Check casts any negative native code to this enum, so a code with no member here still
    /// reaches ArisException.Status as a bare number.
    /// </summary>
    Internal = -100,
}

public sealed class ArisException : Exception
{
    /// <summary>
    /// Holds the value Check cast from the native int. It can be a number with no named ArisStatus
    /// member.
    /// </summary>
    public ArisStatus Status { get; }

    public ArisException(ArisStatus status, string message)
        : base(message)
    {
        Status = status;
    }
}

/// <summary>Exposure-and-readout state machine,与 Aris::DeviceState 对应。</summary>
public enum DeviceState : int
{
    /// <summary>
    /// GetDeviceStatus casts NativeStatusInfo.Status straight to this enum, so each number must
    /// equal the native value. An unknown native value still casts and prints as a number.
    /// </summary>
    Idle = 0,
    WaitingForTrigger = 1,
    TakingSpectrum = 2,
    WaitingForTemperature = 3,
    PoweredOff = 8,
    SleepMode = 9,
    NotConnected = 10,
}

/// <summary>
/// Filled only by GetDeviceInfo from NativeDeviceInfo. The internal setters leave callers outside
/// the assembly read-only access.
/// </summary>
public sealed class DeviceInfo
{
    public string SerialNumber { get; internal set; } = string.Empty;
    public int PixelCount { get; internal set; }
    public int StartPixel { get; internal set; }
    public int EndPixel { get; internal set; }
    public int FirmwareMajor { get; internal set; }
    public int FirmwareMinor { get; internal set; }
    public int FirmwareBuild { get; internal set; }
    public int FirmwareRevision { get; internal set; }

    /// <summary>
    /// Built anew on each read from the four integers. System.Version throws
    /// ArgumentOutOfRangeException if any component is negative.
    /// </summary>
    public Version FirmwareVersion =>
        new(FirmwareMajor, FirmwareMinor, FirmwareBuild, FirmwareRevision);

    public override string ToString() => $"SN={SerialNumber} pixels={PixelCount} fw={FirmwareVersion}";
}

public sealed class DeviceStatus
{
    public DeviceState State { get; internal set; }
    public int AvailableSpectra { get; internal set; }

    public override string ToString() => $"state={State} availableSpectra={AvailableSpectra}";
}

/// <summary>
/// Copied field by field from NativeFrameInfo in AcquireFrame, with no unit conversion.
/// </summary>
public sealed class FrameInfo
{
    public int ExposureTimeUs { get; internal set; }
    public int Averaging { get; internal set; }
    public uint DeviceTime10Us { get; internal set; }
    public uint DeviceDateDays { get; internal set; }
    public int PixelCount { get; internal set; }
    public int DataFormat { get; internal set; }
    public float LoadLevel { get; internal set; }
    public float SensorTemperature { get; internal set; }
    public float DarkAvg { get; internal set; }
    public float ReadoutNoise { get; internal set; }
    public ushort AppliedProcessing { get; internal set; }
    public ushort ErrorFlags { get; internal set; }
    public ushort IntensityUnit { get; internal set; }
    /// <summary>
    /// True when the native ushort is non-zero.
    /// </summary>
    public bool DarkSubtracted { get; internal set; }

    /// <summary>设备本地时间（DEVICE_TIME_10US / DEVICE_DATE），换算到 DateTime。</summary>
    public DateTime DeviceLocalTime
    {
        get
        {
            // DeviceDateDays counts days from the UTC Unix epoch, so the result keeps
            // DateTimeKind.Utc.
            var date = DateTime.UnixEpoch.AddDays(DeviceDateDays);
            // One tick is 100 ns and one device unit is 10 µs, so each unit is 100 ticks. For
            // example, 360000000 units gives 36000000000 ticks, which is one hour. The long
            // literal keeps the uint product from overflowing.
            date = date.AddTicks(DeviceTime10Us * 100L);
            // Converts from UTC to the time zone of the machine running this code.
            return date.ToLocalTime();
        }
    }
}

/// <summary>Triggered acquisition 的一帧结果（一次 start + 阻塞等待 = 1 帧）。</summary>
public sealed class SpectrumFrame
{
    /// <summary>
    /// Produced only by AcquireFrame. Both arrays are trimmed to the counts the native call
    /// reported, so they can be shorter than Info.PixelCount.
    /// </summary>
    public string SerialNumber { get; internal set; } = string.Empty;
    public float[] Wavelengths { get; internal set; } = Array.Empty<float>();
    public float[] Spectrum { get; internal set; } = Array.Empty<float>();
    public FrameInfo Info { get; internal set; } = new();
}

/// <summary>
/// The arrays are new managed copies made in OnSpectrumNative, so handlers may keep them after the
/// event returns.
/// </summary>
public sealed class SpectrumReceivedEventArgs : EventArgs
{
    public string SerialNumber { get; }
    public float[] Wavelengths { get; }
    public float[] Spectrum { get; }

    public SpectrumReceivedEventArgs(string serialNumber, float[] wavelengths, float[] spectrum)
    {
        SerialNumber = serialNumber;
        Wavelengths = wavelengths;
        Spectrum = spectrum;
    }
}

public sealed class BatchReceivedEventArgs : EventArgs
{
    public string SerialNumber { get; }
    public float[] Wavelengths { get; }
    /// <summary>按帧拼接：第 i 帧的光谱在 [i*PixelCount .. (i+1)*PixelCount)。</summary>
    public float[] Frames { get; }
    /// <summary>
    /// Frames holds FrameCount × PixelCount values.
    /// </summary>
    public int FrameCount { get; }
    public int PixelCount { get; }

    public BatchReceivedEventArgs(string serialNumber, float[] wavelengths, float[] frames,
        int frameCount, int pixelCount)
    {
        SerialNumber = serialNumber;
        Wavelengths = wavelengths;
        Frames = frames;
        FrameCount = frameCount;
        PixelCount = pixelCount;
    }

    /// <summary>
    /// Returns a copy of one frame. For example, index 2 with PixelCount 2048 copies 2048 values
    /// starting at offset 4096.
    /// </summary>
    public float[] GetFrame(int index)
    {
        if (index < 0 || index >= FrameCount)
            throw new ArgumentOutOfRangeException(nameof(index));
        var result = new float[PixelCount];
        Array.Copy(Frames, index * PixelCount, result, 0, PixelCount);
        return result;
    }
}

public sealed class SpectrometerErrorEventArgs : EventArgs
{
    public string SerialNumber { get; }
    public string Message { get; }

    public SpectrometerErrorEventArgs(string serialNumber, string message)
    {
        SerialNumber = serialNumber;
        Message = message;
    }
}

/// <summary>
/// ARIS 光谱仪高层封装。
/// 事件回调运行在 SDK 内部线程，请及时转到 UI 线程处理。
/// </summary>
public sealed class ArisSpectrometer : IDisposable
{
    /// <summary>
    /// Native handle from aris_context_create, passed as the first argument of every native call.
    /// Dispose sets it back to zero after destroying it.
    /// </summary>
    private IntPtr _context;
    /// <summary>
    /// Set at the start of Dispose, so a second Dispose returns at once and ThrowIfDisposed rejects
    /// later calls.
    /// </summary>
    private bool _disposed;

    // 把委托保存成成员字段，避免被 GC 回收。
    private readonly ArisNative.SpectrumCallback _spectrumCallback;
    private readonly ArisNative.BatchCallback _batchCallback;
    private readonly ArisNative.ErrorCallback _errorCallback;

    /// <summary>
    /// The On*Native methods raise these events and swallow exceptions. A handler that throws
    /// therefore silently stops the later handlers of the same event.
    /// </summary>
    public event EventHandler<SpectrumReceivedEventArgs>? SpectrumReceived;
    public event EventHandler<BatchReceivedEventArgs>? BatchReceived;
    public event EventHandler<SpectrometerErrorEventArgs>? ErrorOccurred;

    public ArisSpectrometer()
    {
        // The delegates are created before the context exists, so each start call can pass the
        // same instances.
        _spectrumCallback = OnSpectrumNative;
        _batchCallback = OnBatchNative;
        _errorCallback = OnErrorNative;
        _context = ArisNative.aris_context_create();
        if (_context == IntPtr.Zero)
            throw new InvalidOperationException("aris_context_create() 返回 NULL（内存不足？）");
    }

    /// <summary>
    /// Static, so it needs no instance or context. A null native pointer yields an empty string.
    /// </summary>
    public static string SdkVersion =>
        Marshal.PtrToStringUTF8(ArisNative.aris_sdk_version()) ?? string.Empty;

    /// <summary>本绑定依赖的 C API 版本号。</summary>
    public static int ApiVersion => ArisNative.aris_c_api_version();

    /// <summary>开启 SDK 日志（输出到 stderr）。</summary>
    public static void SetLogEnabled(bool enabled) => ArisNative.aris_set_log_enabled(enabled ? 1 : 0);

    public void Connect()
    {
        ThrowIfDisposed();
        Check(ArisNative.aris_connect(_context), nameof(Connect));
    }

    public void Disconnect()
    {
        ThrowIfDisposed();
        Check(ArisNative.aris_disconnect(_context), nameof(Disconnect));
    }

    public int DeviceCount
    {
        get
        {
            ThrowIfDisposed();
            // Asks the native side on every read; the value is not cached.
            Check(ArisNative.aris_get_device_count(_context, out var count), nameof(DeviceCount));
            return count;
        }
    }

    public DeviceInfo GetDeviceInfo(int deviceIndex)
    {
        ThrowIfDisposed();
        // The fixed serial byte field is turned into a string by DecodeSerial.
        Check(ArisNative.aris_get_device_info(_context, deviceIndex, out var info), nameof(GetDeviceInfo));
        return new DeviceInfo
        {
            SerialNumber = DecodeSerial(info.SerialNumber),
            PixelCount = info.PixelCount,
            StartPixel = info.StartPixel,
            EndPixel = info.EndPixel,
            FirmwareMajor = info.FirmwareMajor,
            FirmwareMinor = info.FirmwareMinor,
            FirmwareBuild = info.FirmwareBuild,
            FirmwareRevision = info.FirmwareRevision,
        };
    }

    public DeviceStatus GetDeviceStatus(int deviceIndex)
    {
        ThrowIfDisposed();
        Check(ArisNative.aris_get_device_status(_context, deviceIndex, out var status), nameof(GetDeviceStatus));
        return new DeviceStatus
        {
            State = (DeviceState)status.Status,
            AvailableSpectra = status.AvailableSpectra,
        };
    }

    /// <summary>该设备原生的波长标定（nm）。</summary>
    public float[] GetWavelengths(int deviceIndex)
    {
        ThrowIfDisposed();
        // 先探测所需容量
        Check(ArisNative.aris_get_wavelengths(_context, deviceIndex, null, 0, out var required),
            nameof(GetWavelengths));
        var buffer = new float[required];
        // The second call fills a buffer of exactly that size. If the required count is 0, the
        // result is an empty array.
        Check(ArisNative.aris_get_wavelengths(_context, deviceIndex, buffer, required, out var written),
            nameof(GetWavelengths));
        return buffer;
    }

    /// <summary>设置触发模式并立即作用于设备。</summary>
    public void SetTriggerMode(TriggerMode mode)
    {
        ThrowIfDisposed();
        // Takes no device index, so the mode is set for the context as a whole. The enum is passed
        // as its int value.
        Check(ArisNative.aris_set_trigger_mode(_context, (int)mode), nameof(SetTriggerMode));
    }

    public void GetTriggerMode(int deviceIndex, out int mode, out int edge)
    {
        ThrowIfDisposed();
        // Returns the raw integers rather than TriggerMode values.
        Check(ArisNative.aris_get_trigger_mode(_context, deviceIndex, out mode, out edge),
            nameof(GetTriggerMode));
    }

    /// <summary>
    /// 设置曝光时间（微秒）与均值。只在 T_INT != 0 且曝光时间/均值任一改变时才写硬件。
    /// </summary>
    public void SetExposureParams(int deviceIndex, int exposureUs, int averaging = 1)
    {
        ThrowIfDisposed();
        // Values are range-checked only on the native side; a rejected value comes back as a
        // negative status and an ArisException.
        Check(ArisNative.aris_set_exposure_params(_context, deviceIndex, exposureUs, averaging),
            nameof(SetExposureParams));
    }

    public void SetDelayParams(int deviceIndex, int delayUs)
    {
        ThrowIfDisposed();
        Check(ArisNative.aris_set_delay_params(_context, deviceIndex, delayUs), nameof(SetDelayParams));
    }

    public void SetGain(int deviceIndex, int gain)
    {
        ThrowIfDisposed();
        Check(ArisNative.aris_set_gain(_context, deviceIndex, gain), nameof(SetGain));
    }

    /// <summary>单次采集（非阻塞，结果通过 <see cref="SpectrumReceived"/> 事件送达）。</summary>
    public void StartMeasurement(int exposureUs, int averaging = 1, int delayUs = 0, int measureCount = 1)
    {
        ThrowIfDisposed();
        // Returns as soon as the native call reports success. Each spectrum arrives later through
        // OnSpectrumNative. The user-data pointer is always zero because the callbacks are
        // instance methods.
        Check(ArisNative.aris_start_measurement(_context, _spectrumCallback, _errorCallback, IntPtr.Zero,
            exposureUs, averaging, delayUs, measureCount), nameof(StartMeasurement));
    }

    /// <summary>批量采集（结果通过 <see cref="BatchReceived"/> 事件送达）。</summary>
    public void StartBatchMeasurement(int exposureUs, int collections, int averaging = 1, int delayUs = 0)
    {
        ThrowIfDisposed();
        // Results arrive as one block through OnBatchNative. Errors go through the same error
        // delegate as single measurements.
        Check(ArisNative.aris_start_batch_measurement(_context, _batchCallback, _errorCallback, IntPtr.Zero,
            exposureUs, collections, averaging, delayUs), nameof(StartBatchMeasurement));
    }

    public void StopMeasurement()
    {
        ThrowIfDisposed();
        Check(ArisNative.aris_stop_measurement(_context), nameof(StopMeasurement));
    }

    public bool IsMeasuring
    {
        get
        {
            ThrowIfDisposed();
            Check(ArisNative.aris_is_measuring(_context, out var measuring), nameof(IsMeasuring));
            // Any non-zero native flag counts as measuring.
            return measuring != 0;
        }
    }

    /// <summary>
    /// 阻塞采集一帧。最推荐的调用方式：参数只在改变时才写入硬件，避免重复下发
    /// 触发模式 / 曝光时间导致反复复位。
    /// </summary>
    public SpectrumFrame AcquireFrame(int deviceIndex, int exposureUs, int averaging = 1,
        int delayUs = 0, int timeoutMs = 0)
    {
        ThrowIfDisposed();
        // A native device-info query on every frame, used to size the two buffers from PixelCount.
        var devInfo = GetDeviceInfo(deviceIndex);
        var pixels = devInfo.PixelCount;
        // A pixel count of zero or less would give zero-capacity buffers, so it is rejected before
        // the native call.
        if (pixels <= 0)
            throw new ArisException(ArisStatus.Internal, "设备像素数为 0，无法采集");

        var wls = new float[pixels];
        var spc = new float[pixels];

        // The native side writes into both buffers up to their capacity and reports how many
        // values it actually wrote.
        Check(ArisNative.aris_acquire_frame(_context, deviceIndex, exposureUs, averaging, delayUs, timeoutMs,
            wls, wls.Length, out var wavelengthCount, spc, spc.Length, out var spectrumCount, out var frame),
            nameof(AcquireFrame));

        // Trims each array to the reported count. For example, 2048 pixels with 2040 wavelengths
        // written gives a wavelength array of 2040.
        if (wavelengthCount != pixels) Array.Resize(ref wls, wavelengthCount);
        if (spectrumCount != pixels) Array.Resize(ref spc, spectrumCount);

        return new SpectrumFrame
        {
            SerialNumber = devInfo.SerialNumber,
            Wavelengths = wls,
            Spectrum = spc,
            Info = new FrameInfo
            {
                ExposureTimeUs = frame.ExposureTimeUs,
                Averaging = frame.Averaging,
                DeviceTime10Us = frame.DeviceTime10Us,
                DeviceDateDays = frame.DeviceDateDays,
                PixelCount = frame.PixelCount,
                DataFormat = frame.DataFormat,
                LoadLevel = frame.LoadLevel,
                SensorTemperature = frame.SensorTemperature,
                DarkAvg = frame.DarkAvg,
                ReadoutNoise = frame.ReadoutNoise,
                AppliedProcessing = frame.AppliedProcessing,
                ErrorFlags = frame.ErrorFlags,
                IntensityUnit = frame.IntensityUnit,
                DarkSubtracted = frame.DarkSubtracted != 0,
            },
        };
    }

    /// <summary>设备端采暗光谱（仅在已知处于 IDLE 时安全调用）。</summary>
    public void TakeDarkSpectrum(int exposureUs, int averaging = 1, int deviceIndex = -1)
    {
        ThrowIfDisposed();
        // The device index is passed through unchanged; the default of -1 is interpreted only by
        // the native side.
        Check(ArisNative.aris_take_dark_spectrum(_context, exposureUs, averaging, deviceIndex),
            nameof(TakeDarkSpectrum));
    }

    public void SetSubtractDark(bool enable, int deviceIndex = -1)
    {
        ThrowIfDisposed();
        Check(ArisNative.aris_set_subtract_dark(_context, enable ? 1 : 0, deviceIndex),
            nameof(SetSubtractDark));
    }

    // ---------- 内部：原生回调转发为 .NET 事件（复制数据后再派发）----------

    private void OnSpectrumNative(IntPtr userData, IntPtr serialNumber,
        IntPtr wavelengths, int wavelengthCount, IntPtr spectrum, int spectrumCount)
    {
        try
        {
            // Copies the native data into managed arrays before raising the event, so handlers
            // never hold the native pointers.
            var e = new SpectrumReceivedEventArgs(
                Marshal.PtrToStringUTF8(serialNumber) ?? string.Empty,
                CopyFloats(wavelengths, wavelengthCount),
                CopyFloats(spectrum, spectrumCount));
            SpectrumReceived?.Invoke(this, e);
        }
        catch
        {
            // 不允许异常穿过 native/managed 边界。
        }
    }

    private void OnBatchNative(IntPtr userData, IntPtr serialNumber,
        IntPtr wavelengths, int wavelengthCount, IntPtr spectra, int frameCount, int spectrumCount)
    {
        try
        {
            var e = new BatchReceivedEventArgs(
                Marshal.PtrToStringUTF8(serialNumber) ?? string.Empty,
                CopyFloats(wavelengths, wavelengthCount),
                CopyFloats(spectra, frameCount * spectrumCount),
                frameCount, spectrumCount);
            BatchReceived?.Invoke(this, e);
        }
        catch
        {
        }
    }

    private void OnErrorNative(IntPtr userData, IntPtr serialNumber, IntPtr message)
    {
        try
        {
            var e = new SpectrometerErrorEventArgs(
                Marshal.PtrToStringUTF8(serialNumber) ?? string.Empty,
                Marshal.PtrToStringUTF8(message) ?? string.Empty);
            ErrorOccurred?.Invoke(this, e);
        }
        catch
        {
        }
    }

    private static float[] CopyFloats(IntPtr source, int count)
    {
        // A null pointer or a count of zero or less yields the shared empty array instead of
        // calling Marshal.Copy.
        if (source == IntPtr.Zero || count <= 0) return Array.Empty<float>();
        var managed = new float[count];
        Marshal.Copy(source, managed, 0, count);
        return managed;
    }

    /// <summary>
    /// Turns the fixed 64-byte serial field into text. It stops at the first zero byte and uses all
    /// 64 bytes if there is none. For example, "AB12" followed by zeros gives "AB12". Surrounding
    /// whitespace is trimmed.
    /// </summary>
    private static string DecodeSerial(byte[]? bytes)
    {
        if (bytes == null || bytes.Length == 0) return string.Empty;
        var end = Array.IndexOf(bytes, (byte)0);
        if (end < 0) end = bytes.Length;
        return Encoding.UTF8.GetString(bytes, 0, end).Trim();
    }

    private void Check(int status, string operation)
    {
        if (status >= 0) return;
        // The context's last error and the status text are read only on failure, right after the
        // failing call.
        var contextError = Marshal.PtrToStringUTF8(ArisNative.aris_context_last_error(_context)) ?? string.Empty;
        var statusText = Marshal.PtrToStringUTF8(ArisNative.aris_status_text(status)) ?? "Error";
        // For example, Connect returning -5 gives the message "Connect 失败：[-5] <status
        // text>。<context error>".
        throw new ArisException((ArisStatus)status, $"{operation} 失败：[{status}] {statusText}。{contextError}");
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(ArisSpectrometer));
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Stop and disconnect come before destroy. Their status results are ignored, so teardown
        // goes on even if either of them fails.
        if (_context != IntPtr.Zero)
        {
            // 释放前确保停止测量并断开，SDK 端析构也会停止，但先主动停更清晰。
            try { ArisNative.aris_stop_measurement(_context); } catch { }
            try { ArisNative.aris_disconnect(_context); } catch { }
            ArisNative.aris_context_destroy(_context);
            // Clearing the handle means a zero context is never passed to native code again.
            _context = IntPtr.Zero;
        }
        GC.SuppressFinalize(this);
    }
}
