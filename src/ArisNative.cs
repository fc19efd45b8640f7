/*
 * Declares the P/Invoke entry points of aris.dll, all using the cdecl convention, along with the
 * three callback delegate types and the sequential structs that native out-parameters fill. Most
 * functions return an int status that ArisSpectrometer.Check interprets. Native strings come back
 * as IntPtr and are decoded by the caller with Marshal.PtrToStringUTF8, so the runtime never tries
 * to free that memory. Field order and types in the structs decide how the bytes map, so they must
 * match the native declarations exactly.
 */
using System.Runtime.InteropServices;

namespace Aris;

/// <summary>
/// C ABI 的 P/Invoke 声明（与 include/aris/aris.h 一一对应）。
/// 约定：返回 aris_status（>= 0 成功）；错误详情经 aris_context_last_error 取得。
/// </summary>
internal static class ArisNative
{
    /// <summary>
    /// The runtime's native library probing resolves this name when the first call into it is made.
    /// </summary>
    internal const string Dll = "aris.dll";
    private const CallingConvention Cdecl = CallingConvention.Cdecl;

    // ---------- 委托（与 aris_spectrum_cb / aris_batch_cb / aris_error_cb 一致）----------

    [UnmanagedFunctionPointer(Cdecl)]
    internal delegate void SpectrumCallback(IntPtr userData, IntPtr serialNumber,
        IntPtr wavelengths, int wavelengthCount, IntPtr spectrum, int spectrumCount);

    /// <summary>
    /// The spectra pointer addresses frameCount × spectrumCount contiguous floats; OnBatchNative
    /// copies them in one block.
    /// </summary>
    [UnmanagedFunctionPointer(Cdecl)]
    internal delegate void BatchCallback(IntPtr userData, IntPtr serialNumber,
        IntPtr wavelengths, int wavelengthCount, IntPtr spectra, int frameCount, int spectrumCount);

    /// <summary>
    /// Both pointers are UTF-8 strings that the managed side decodes and copies.
    /// </summary>
    [UnmanagedFunctionPointer(Cdecl)]
    internal delegate void ErrorCallback(IntPtr userData, IntPtr serialNumber, IntPtr message);

    // ---------- 字符串与上下文 ----------

    [DllImport(Dll, CallingConvention = Cdecl)] internal static extern IntPtr aris_sdk_version();
    [DllImport(Dll, CallingConvention = Cdecl)] internal static extern int aris_c_api_version();

    /// <summary>
    /// Returns zero on failure; the ArisSpectrometer constructor checks for this.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cdecl)] internal static extern IntPtr aris_context_create();
    [DllImport(Dll, CallingConvention = Cdecl)] internal static extern void aris_context_destroy(IntPtr ctx);
    /// <summary>
    /// Returns a pointer to text owned by the native side, which Check decodes.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cdecl)] internal static extern IntPtr aris_context_last_error(IntPtr ctx);
    [DllImport(Dll, CallingConvention = Cdecl)] internal static extern int aris_context_last_error_code(IntPtr ctx);
    /// <summary>
    /// Takes 1 or 0 rather than a bool, as SetLogEnabled converts.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cdecl)] internal static extern void aris_set_log_enabled(int enabled);

    // ---------- 连接与设备 ----------

    [DllImport(Dll, CallingConvention = Cdecl)] internal static extern int aris_connect(IntPtr ctx);
    [DllImport(Dll, CallingConvention = Cdecl)] internal static extern int aris_disconnect(IntPtr ctx);
    [DllImport(Dll, CallingConvention = Cdecl)] internal static extern int aris_get_device_count(IntPtr ctx, out int count);
    /// <summary>
    /// The marshaller allocates the 64-byte managed SerialNumber array while filling this
    /// out-parameter.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cdecl)] internal static extern int aris_get_device_info(IntPtr ctx, int index, out NativeDeviceInfo info);
    [DllImport(Dll, CallingConvention = Cdecl)] internal static extern int aris_get_device_status(IntPtr ctx, int index, out NativeStatusInfo info);
    /// <summary>
    /// A null buffer with capacity 0 is allowed, and GetWavelengths uses it to query the needed
    /// size. [Out] copies the values back into the managed array.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cdecl)] internal static extern int aris_get_wavelengths(IntPtr ctx, int deviceIndex, [Out] float[]? buffer, int capacity, out int count);

    // ---------- 参数设置 ----------

    [DllImport(Dll, CallingConvention = Cdecl)] internal static extern int aris_set_trigger_mode(IntPtr ctx, int mode);
    [DllImport(Dll, CallingConvention = Cdecl)] internal static extern int aris_get_trigger_mode(IntPtr ctx, int deviceIndex, out int mode, out int edge);
    [DllImport(Dll, CallingConvention = Cdecl)] internal static extern int aris_set_exposure_params(IntPtr ctx, int deviceIndex, int exposureUs, int averaging);
    [DllImport(Dll, CallingConvention = Cdecl)] internal static extern int aris_set_delay_params(IntPtr ctx, int deviceIndex, int delayUs);
    [DllImport(Dll, CallingConvention = Cdecl)] internal static extern int aris_set_gain(IntPtr ctx, int deviceIndex, int gain);

    // ---------- 采集 ----------

    [DllImport(Dll, CallingConvention = Cdecl)] internal static extern int aris_start_measurement(
        IntPtr ctx, SpectrumCallback onSpectrum, ErrorCallback onError, IntPtr userData,
        int exposureUs, int averaging, int delayUs, int measureCount);

    /// <summary>
    /// Each delegate argument becomes a native function pointer that stays callable only while the
    /// delegate object is reachable. ArisSpectrometer passes its readonly fields here.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cdecl)] internal static extern int aris_start_batch_measurement(
        IntPtr ctx, BatchCallback onBatch, ErrorCallback onError, IntPtr userData,
        int exposureUs, int collections, int averaging, int delayUs);

    [DllImport(Dll, CallingConvention = Cdecl)] internal static extern int aris_stop_measurement(IntPtr ctx);
    /// <summary>
    /// Reports measuring as an int flag, where non-zero means true.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cdecl)] internal static extern int aris_is_measuring(IntPtr ctx, out int measuring);

    /// <summary>
    /// Each buffer is paired with its capacity and with an out count of the values actually
    /// written.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cdecl)] internal static extern int aris_acquire_frame(
        IntPtr ctx, int deviceIndex, int exposureUs, int averaging, int delayUs, int timeoutMs,
        [Out] float[]? wavelengthBuffer, int wavelengthCapacity, out int wavelengthCount,
        [Out] float[]? spectrumBuffer, int spectrumCapacity, out int spectrumCount,
        out NativeFrameInfo frameInfo);

    [DllImport(Dll, CallingConvention = Cdecl)] internal static extern int aris_take_dark_spectrum(
        IntPtr ctx, int exposureUs, int averaging, int deviceIndex);
    /// <summary>
    /// Takes enable as 1 or 0.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cdecl)] internal static extern int aris_set_subtract_dark(
        IntPtr ctx, int enable, int deviceIndex);

    // ---------- 状态文本 ----------

    [DllImport(Dll, CallingConvention = Cdecl)] internal static extern IntPtr aris_status_text(int status);
}

// ---------- C ABI struct 的内存镜（字段顺序/类型/定长数组与 C 头一致）----------

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
internal struct NativeDeviceInfo
{
    /// <summary>
    /// Embeds a fixed 64-byte field inline in the struct instead of a pointer.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public byte[] SerialNumber;
    public int PixelCount;
    public int StartPixel;
    public int EndPixel;
    public int FirmwareMajor;
    public int FirmwareMinor;
    public int FirmwareBuild;
    public int FirmwareRevision;
}

/// <summary>
/// Ends with four 2-byte ushorts. DarkSubtracted is one of them, not a bool, to keep the native
/// layout.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeFrameInfo
{
    public int ExposureTimeUs;
    public int Averaging;
    public uint DeviceTime10Us;
    public uint DeviceDateDays;
    public int PixelCount;
    public int DataFormat;
    public float LoadLevel;
    public float SensorTemperature;
    public float DarkAvg;
    public float ReadoutNoise;
    public ushort AppliedProcessing;
    public ushort ErrorFlags;
    public ushort IntensityUnit;
    public ushort DarkSubtracted;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativeStatusInfo
{
    /// <summary>
    /// Cast directly to DeviceState by GetDeviceStatus.
    /// </summary>
    public int Status;
    public int AvailableSpectra;
}
