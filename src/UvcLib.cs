/*
 * Wraps a native UVC camera command library for the GUI. Static P/Invoke declarations reach the
 * DLL, private wrappers turn negative HRESULTs into exceptions, and public properties run those
 * wrappers inside SafeExecute or an equivalent try block, so failures are logged and turned into
 * fallback values or CameraError events. Standard image controls pass one double, white balance
 * passes a value plus a flag, and extended controls exchange double arrays (one byte per element)
 * or raw byte payloads. DirectISP and GetInfo keep static state between calls: a setter or
 * PrepareIspGet records which register or info item the next getter requests again before reading.
 */
using System.Runtime.InteropServices;

namespace Gui
{
    /// <summary>
    /// Static facade over the native library. The public extern methods are exposed without
    /// wrappers, so marshalling or load exceptions from them reach the caller. The property
    /// accessors swallow failures and return fallbacks instead.
    /// </summary>
    public static class UvcLib
    {
        /// <summary>
        /// Maximum ASCII length of an ISP register Id, which is also the byte width it occupies at
        /// the start of the 8-byte ISP payload. It is public so callers can validate input against
        /// the same limit the setter enforces.
        /// </summary>
        public const int IspIdLength = 4;
        /// <summary>
        /// ISP payload layout, which the getter and setter of DirectISP both use: bytes 0-3 hold
        /// the Id padded with NUL, bytes 4-5 the ushort value, byte 6 the op, and byte 7 is kept
        /// zero.
        /// </summary>
        private const int IspPayloadSize = 8;
        private const int IspValueOffset = 4;
        private const int IspOpOffset = 6;
        private const int IspUnusedOffset = 7;
        /// <summary>
        /// Fixed size of each GetInfo request. It also caps how many response elements are parsed
        /// as text.
        /// </summary>
        private const int GetInfoPayloadSize = 20;
        private const int ArrIndexValue = 0; // Index of value in property arrays
        private const int ArrIndexFlag = 1;  // Index of flag in property arrays

        [DllImport("UvcCommandsLib.dll", EntryPoint = "Initialize")]
        public static extern bool Initialize();

        [DllImport("UvcCommandsLib.dll", EntryPoint = "Deinitialize")]
        public static extern void Deinitialize();

        /// <summary>
        /// The private externs return an HRESULT. Only the matching private wrappers below check
        /// it, so call those instead of the externs.
        /// </summary>
        [DllImport("UvcCommandsLib.dll", EntryPoint = "SetProperty")]
        private static extern int SetPropertyNative(VideoProperty propertyId, double value);

        [DllImport("UvcCommandsLib.dll", EntryPoint = "GetProperty")]
        private static extern int GetPropertyNative(VideoProperty propertyId,
                                                    out double value);

        /// <summary>
        /// Unlike the other getters, this returns its SafeArray directly with no HRESULT. Callers
        /// treat element 0 as the value and element 1 as the auto flag, and they guard against null
        /// or short arrays themselves.
        /// </summary>
        [DllImport("UvcCommandsLib.dll", EntryPoint = "GetPropertyWithFlags")]
        [return : MarshalAs(UnmanagedType.SafeArray)]
        private static extern
            double[] GetPropertyWithFlags(VideoProperty propertyId);

        [DllImport("UvcCommandsLib.dll", EntryPoint = "SetPropertyWithFlags")]
        private static extern int SetPropertyWithFlagsNative(VideoProperty propertyId,
                                                             double value, int flags);

        [DllImport("UvcCommandsLib.dll", EntryPoint = "GetPropertyExtended")]
        private static extern int GetPropertyExtendedNative(
            ExtendedVideoProperty propertyId,
            [MarshalAs(UnmanagedType.SafeArray),
             Out] out double[] value);

        [DllImport("UvcCommandsLib.dll", EntryPoint = "SetPropertyExtended")]
        private static extern int SetPropertyExtendedNative(
            ExtendedVideoProperty propertyId,
            [MarshalAs(UnmanagedType.SafeArray),
             In] double[] value);

        /// <summary>
        /// SizeParamIndex = 2 makes the marshaller take the array length from the size argument.
        /// SetPropertyExtendedRaw always passes value.Length so the two cannot disagree.
        /// </summary>
        [DllImport("UvcCommandsLib.dll", EntryPoint = "SetPropertyExtendedRaw",
                   CallingConvention = CallingConvention.StdCall)]
        private static extern int SetPropertyExtendedRawNative(
            int property,
            [MarshalAs(UnmanagedType.LPArray,
                       SizeParamIndex = 2), In] byte[] value,
            int size);

        [DllImport("UvcCommandsLib.dll", EntryPoint = "GetSupportedFormats")]
        [return : MarshalAs(UnmanagedType.SafeArray,
                            SafeArraySubType = VarEnum.VT_BSTR)]
        public static extern
            string[] GetSupportedFormats();

        /// <summary>
        /// The subtype string is marshalled as ANSI and the native bool as a one-byte I1, so the
        /// declared return type must stay bool with this attribute.
        /// </summary>
        [DllImport("UvcCommandsLib.dll", EntryPoint = "SetCaptureFormat",
                   CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [return : MarshalAs(UnmanagedType.I1)]
        public static extern bool SetCaptureFormat(int w, int h, int fps,
                                                   string subtype);

        [DllImport("UvcCommandsLib.dll", EntryPoint = "ReadDecodedFrame")]
        public static extern int ReadDecodedFrame([Out] byte[] outBuf,
                                                  int bufSize,
                                                  out int outWidth,
                                                  out int outHeight);

        [DllImport("UvcCommandsLib.dll", EntryPoint = "ReleaseSourceReader")]
        public static extern void ReleaseSourceReader();

        [DllImport("UvcCommandsLib.dll", EntryPoint = "ReacquireSourceReader")]
        public static extern bool ReacquireSourceReader();

        [DllImport("UvcCommandsLib.dll", EntryPoint = "EnumerateUsbDevices")]
        [return : MarshalAs(UnmanagedType.SafeArray,
                            SafeArraySubType = VarEnum.VT_BSTR)]
        public static extern
            string[] EnumerateUsbDevices();

        [DllImport("UvcCommandsLib.dll", EntryPoint = "EnumerateUsbDevicesForced")]
        [return : MarshalAs(UnmanagedType.SafeArray,
                            SafeArraySubType = VarEnum.VT_BSTR)]
        public static extern
            string[] EnumerateUsbDevicesForced();

        [DllImport("UvcCommandsLib.dll", EntryPoint = "SetPreferredCameraInstanceId",
                   CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [return : MarshalAs(UnmanagedType.I1)]
        private static extern bool SetPreferredCameraInstanceIdNative(string instanceId);

        /// <summary>
        /// The numeric values are sent to the native library as control ids. Renumbering a member
        /// changes which camera control is addressed, and ToDisplayName turns the member names into
        /// error text.
        /// </summary>
        private enum VideoProperty
        {
            Brightness = 0,
            Contrast = 1,
            Hue = 2,
            Saturation = 3,
            Sharpness = 4,
            Gamma = 5,
            ColorEnable = 6,
            WhiteBalance = 7,
            BacklightCompensation = 8,
            Gain = 9
        }

        /// <summary>
        /// Passed as the flags argument of SetPropertyWithFlags. Reads report the same thing
        /// through element 1 of the returned array, where any nonzero value counts as automatic.
        /// </summary>
        private enum PropertyFlag
        {
            Manual = 0,
            Auto = 1
        }

        /// <summary>
        /// Extended ids start at 1 and are sent as-is. The raw entry point receives them cast to
        /// int.
        /// </summary>
        private enum ExtendedVideoProperty
        {
            Mirror = 1,
            Flip = 2,
            HDR = 3,
            VideoRecording = 4,
            HostTime = 5,
            BrowseMassStorage = 6,
            StatusSystem = 7,
            DirectISP = 8,
            FormatSD = 9,
            FWUpgrade = 10,
            GetInfo = 11,
            BlackWhite = 12
        }

        /// <summary>
        /// Decoded from byte 0 of the 19-byte system status. A byte that is not defined here is
        /// replaced with Absent.
        /// </summary>
        public enum SdState : byte
        {
            Absent = 0x00,
            Present = 0x01,
            Mounted = 0x02
        }
        /// <summary>
        /// Decoded from byte 18 of the system status, where undefined bytes become Idle.
        /// FWUpgradeState also casts its single byte to this type.
        /// </summary>
        public enum OpsState : byte
        {
            Idle = 0x00,
            Running = 0x01,
            Success = 0x02,
            Failed = 0x03
        }
        /// <summary>
        /// Built only by CameraStatus. Its all-default form (Absent, zero sizes, not recording,
        /// Idle) is the result on short data or on any failure.
        /// </summary>
        public readonly record struct SystemStatus(SdState SdStatus,
                                                   ulong TotalSizeBytes,
                                                   ulong AvailableSizeBytes,
                                                   bool IsRecording,
                                                   OpsState SdOperationState);

        /// <summary>
        /// Meant for byte 6 of the ISP payload. The setter copies IspPayload.Op as a plain byte, so
        /// values outside this enum are also sent.
        /// </summary>
        public enum IspOp : byte
        {
            Get = 0x0,
            Set = 0x1
        }
        /// <summary>
        /// The getter fills Op from byte 6 of the response. A failed or empty read has Value 0 and
        /// Op 0.
        /// </summary>
        public readonly record struct IspPayload(string Id, ushort Value, byte Op);

        /// <summary>
        /// The numeric value is sent as a double to BrowseMassStorage. Format is also the value
        /// that IsSDFormatOn sends to FormatSD.
        /// </summary>
        public enum StorageOps : byte
        {
            BrowseOff = 0x00,
            BrowseSD = 0x01,
            BrowseSnapshot = 0x02,
            Format = 0x03
        }

        public enum FwOps : byte
        {
            UploadFW = 0x00,
            ClearFW = 0x01,
            UpgradeFW = 0x02
        }

        /// <summary>
        /// The byte value goes into byte 0 of the 20-byte GetInfo request.
        /// </summary>
        public enum InfoID : byte
        {
            VersionFW = 0x00,
            BuildIDFW = 0x01
        }
        public readonly record struct GetInfoPayload(InfoID Id, string Value);

        /// <summary>
        /// Both events are static and raised with a null sender. Handlers run on whichever thread
        /// made the failing call.
        /// </summary>
        public static event EventHandler<SystemStatus>? SystemStatusChanged;
        public static event EventHandler<string>? CameraError;

        internal static void RaiseSystemStatus(SystemStatus s) => SystemStatusChanged?.Invoke(null, s);
        internal static void RaiseCameraError(string message) => CameraError?.Invoke(null, message);

        /// <summary>
        /// Shared by every caller of the class. It holds the Id the DirectISP getter will query, is
        /// written by PrepareIspGet and the DirectISP setter, and an empty value makes the getter
        /// return an empty payload without touching the device.
        /// </summary>
        private static string _lastIspId = string.Empty;
        private static InfoID _lastInfoId = InfoID.VersionFW;
        /// <summary>
        /// Stays false until the GetInfo setter runs once. Until then the GetInfo getter returns an
        /// empty VersionFW result without a native call.
        /// </summary>
        private static bool _hasGetInfoRequest = false;

        /// <summary>
        /// Logs the exception detail but raises CameraError with only the short "Failed to ..."
        /// text, so handlers never see the exception message.
        /// </summary>
        private static void LogAndRaiseCameraError(string operation, Exception ex)
        {
            var message = $"Failed to {operation}";
            App.Log($"{message}: {ex.Message}", nameof(LogAndRaiseCameraError));
            RaiseCameraError(message);
        }

        /// <summary>
        /// Used by getters. Any exception is logged and replaced by fallback, and CameraError is
        /// raised only when raiseError is true, which no caller here passes. For example, a failed
        /// Brightness read logs "Failed to get Brightness: ..." and returns 0.0.
        /// </summary>
        private static T SafeExecute<T>(Func<T> action, string target, T fallback, string ops = "get", bool raiseError = false)
        {
            try
            {
                return action();
            }
            catch (Exception ex)
            {
                var message = $"Failed to {ops} {target}";
                App.Log($"{message}: {ex.Message}", nameof(SafeExecute));
                if (raiseError)
                {
                    RaiseCameraError(message);
                }
                return fallback;
            }
        }

        /// <summary>
        /// Used by setters and actions. Every failure is both logged and raised as CameraError,
        /// with text such as "Failed to set White Balance" or "Failed to send time to camera".
        /// </summary>
        private static void SafeExecute(Action action, string target, string ops = "set")
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                LogAndRaiseCameraError($"{ops} {target}", ex);
            }
        }

        /// <summary>
        /// Splits an enum name into words for error messages. A space goes before an uppercase
        /// letter that follows a lowercase one, before the last capital of an acronym that is
        /// followed by lowercase, and before a digit that follows a letter. So
        /// BacklightCompensation becomes "Backlight Compensation", FWUpgrade becomes "FW Upgrade"
        /// and HDR stays "HDR".
        /// </summary>
        private static string ToDisplayName<TEnum>(TEnum value) where TEnum : struct, Enum
        {
            var text = value.ToString();
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            var sb = new System.Text.StringBuilder(text.Length + 8);
            sb.Append(text[0]);
            for (var i = 1; i < text.Length; i++)
            {
                var current = text[i];
                var previous = text[i - 1];
                // '\0' marks "no next character", so the acronym rule never fires on the final
                // letter. For example, the R in HDR gets no space.
                var next = i + 1 < text.Length ? text[i + 1] : '\0';

                var shouldInsertSpace =
                    (char.IsUpper(current) && char.IsLower(previous)) ||
                    (char.IsUpper(current) && char.IsUpper(previous) && next != '\0' && char.IsLower(next)) ||
                    (char.IsDigit(current) && char.IsLetter(previous));

                if (shouldInsertSpace)
                {
                    sb.Append(' ');
                }

                sb.Append(current);
            }

            return sb.ToString();
        }

        /// <summary>
        /// A negative HRESULT is a failure and ThrowExceptionForHR throws for it, so the return
        /// line is reached only on success. The enclosing SafeExecute then converts the exception
        /// into the fallback.
        /// </summary>
        private static double GetProperty(VideoProperty propertyId)
        {
            var hr = GetPropertyNative(propertyId, out var result);
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }

            return result;
        }

        private static double[] GetPropertyExtended(ExtendedVideoProperty propertyId)
        {
            var hr = GetPropertyExtendedNative(propertyId, out var result);
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }

            return result;
        }

        /// <summary>
        /// Any nonzero element 0 reads as true. An empty array throws an index exception, which the
        /// calling SafeExecute turns into false.
        /// </summary>
        private static bool GetExtendedBoolProperty(ExtendedVideoProperty propertyId)
        {
            var values = GetPropertyExtended(propertyId);
            return Convert.ToBoolean(values[ArrIndexValue]);
        }

        private static void SetExtendedBoolProperty(ExtendedVideoProperty propertyId, bool value)
        {
            // true is sent as 1.0 and false as 0.0 in a one-element array.
            SetPropertyExtended(propertyId, [Convert.ToDouble(value)]);
        }

        private static void SetProperty(VideoProperty propertyId, double value)
        {
            var hr = SetPropertyNative(propertyId, value);
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }
        }

        private static void SetPropertyWithFlags(VideoProperty propertyId,
                                                 double value,
                                                 int flags)
        {
            var hr = SetPropertyWithFlagsNative(propertyId, value, flags);
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }
        }

        private static void SetPropertyExtended(ExtendedVideoProperty propertyId,
                                                double[] value)
        {
            var hr = SetPropertyExtendedNative(propertyId, value);
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }
        }

        /// <summary>
        /// value must not be null, because its Length is read before the native call.
        /// </summary>
        private static void SetPropertyExtendedRaw(ExtendedVideoProperty property,
                                                   byte[] value)
        {
            var hr = SetPropertyExtendedRawNative((int)property, value, value.Length);
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }
        }

        public static double Brightness
        {
            get => SafeExecute(() => GetProperty(VideoProperty.Brightness), ToDisplayName(VideoProperty.Brightness), 0.0);
            set => SafeExecute(() => SetProperty(VideoProperty.Brightness, value), ToDisplayName(VideoProperty.Brightness));
        }

        public static double Contrast
        {
            get => SafeExecute(() => GetProperty(VideoProperty.Contrast), ToDisplayName(VideoProperty.Contrast), 0.0);
            set => SafeExecute(() => SetProperty(VideoProperty.Contrast, value), ToDisplayName(VideoProperty.Contrast));
        }

        public static double Hue
        {
            get => SafeExecute(() => GetProperty(VideoProperty.Hue), ToDisplayName(VideoProperty.Hue), 0.0);
            set => SafeExecute(() => SetProperty(VideoProperty.Hue, value), ToDisplayName(VideoProperty.Hue));
        }

        public static double Gain
        {
            get => SafeExecute(() => GetProperty(VideoProperty.Gain), ToDisplayName(VideoProperty.Gain), 0.0);
            set => SafeExecute(() => SetProperty(VideoProperty.Gain, value), ToDisplayName(VideoProperty.Gain));
        }

        public static double Saturation
        {
            get => SafeExecute(() => GetProperty(VideoProperty.Saturation), ToDisplayName(VideoProperty.Saturation), 0.0);
            set => SafeExecute(() => SetProperty(VideoProperty.Saturation, value), ToDisplayName(VideoProperty.Saturation));
        }

        public static double Sharpness
        {
            get => SafeExecute(() => GetProperty(VideoProperty.Sharpness), ToDisplayName(VideoProperty.Sharpness), 0.0);
            set => SafeExecute(() => SetProperty(VideoProperty.Sharpness, value), ToDisplayName(VideoProperty.Sharpness));
        }

        public static double BacklightCompensation
        {
            get => SafeExecute(() => GetProperty(VideoProperty.BacklightCompensation), ToDisplayName(VideoProperty.BacklightCompensation), 0.0);
            set => SafeExecute(() => SetProperty(VideoProperty.BacklightCompensation, value), ToDisplayName(VideoProperty.BacklightCompensation));
        }

        /// <summary>
        /// Reads element 0 of the value-plus-flag array. Null or empty arrays give 0.0 without
        /// raising an error.
        /// </summary>
        public static double WhiteBalanceTemperature
        {
            get => SafeExecute(() =>
            {
                var values = GetPropertyWithFlags(VideoProperty.WhiteBalance);
                return values is null || values.Length == 0 ? 0.0 : values[ArrIndexValue];
            }, ToDisplayName(VideoProperty.WhiteBalance), 0.0);
            // Writing a temperature always sends the Manual flag, so assigning any value also
            // turns automatic white balance off.
            set => SafeExecute(() => SetPropertyWithFlags(VideoProperty.WhiteBalance, value, (int)PropertyFlag.Manual), ToDisplayName(VideoProperty.WhiteBalance));
        }

        public static bool IsWhiteBalanceAutomatic
        {
            get => SafeExecute(() =>
            {
                var values = GetPropertyWithFlags(VideoProperty.WhiteBalance);
                // A missing flag element, for example an array of length 1, reads as manual
                // (false).
                return values is not null && values.Length > ArrIndexFlag && values[ArrIndexFlag] != 0.0;
            }, "White Balance Auto mode", false);
            set => SafeExecute(() =>
            {
                var flags = value ? (int)PropertyFlag.Auto : (int)PropertyFlag.Manual;
                // Rewrites the current temperature with the new flag, so switching mode keeps the
                // temperature. This costs one read and one write. A failed or empty read throws
                // here, so nothing is written.
                var values = GetPropertyWithFlags(VideoProperty.WhiteBalance);
                SetPropertyWithFlags(VideoProperty.WhiteBalance, values[ArrIndexValue], flags);
            }, "White Balance Auto mode");
        }

        public static bool IsMirrored
        {
            get => SafeExecute(() => GetExtendedBoolProperty(ExtendedVideoProperty.Mirror), $"{ToDisplayName(ExtendedVideoProperty.Mirror)} state", false);
            set => SafeExecute(() => SetExtendedBoolProperty(ExtendedVideoProperty.Mirror, value), $"{ToDisplayName(ExtendedVideoProperty.Mirror)} state");
        }

        public static bool IsFlipped
        {
            get => SafeExecute(() => GetExtendedBoolProperty(ExtendedVideoProperty.Flip), $"{ToDisplayName(ExtendedVideoProperty.Flip)} state", false);
            set => SafeExecute(() => SetExtendedBoolProperty(ExtendedVideoProperty.Flip, value), $"{ToDisplayName(ExtendedVideoProperty.Flip)} state");
        }

        public static bool IsHDROn
        {
            get => SafeExecute(() => GetExtendedBoolProperty(ExtendedVideoProperty.HDR), $"{ToDisplayName(ExtendedVideoProperty.HDR)} state", false);
            set => SafeExecute(() => SetExtendedBoolProperty(ExtendedVideoProperty.HDR, value), $"{ToDisplayName(ExtendedVideoProperty.HDR)} state");
        }

        public static bool IsBWOn
        {
            get => SafeExecute(() => GetExtendedBoolProperty(ExtendedVideoProperty.BlackWhite), $"{ToDisplayName(ExtendedVideoProperty.BlackWhite)} state", false);
            set => SafeExecute(() => SetExtendedBoolProperty(ExtendedVideoProperty.BlackWhite, value), $"{ToDisplayName(ExtendedVideoProperty.BlackWhite)} state");
        }

        public static bool IsRecordOn
        {
            // Write-only. The device's recording state can be read through
            // CameraStatus.IsRecording.
            set => SafeExecute(() => SetExtendedBoolProperty(ExtendedVideoProperty.VideoRecording, value), "Recording state");
        }

        /// <summary>
        /// Sends a 12-byte raw payload: bytes 0-7 hold the timestamp and bytes 8-11 the signed
        /// offset in minutes, both in the host byte order that BitConverter uses. For example, an
        /// offset of -300 is stored as the four bytes of that int.
        /// </summary>
        public static void SendHostTime(long unixTimestamp, int utcOffsetMinutes)
        {
            SafeExecute(() =>
            {
                var timestampBytes = BitConverter.GetBytes(unixTimestamp); // 8 bytes
                var offsetBytes = BitConverter.GetBytes(utcOffsetMinutes); // 4 bytes

                var payload = new byte[12];
                Buffer.BlockCopy(timestampBytes, 0, payload, 0, 8);
                Buffer.BlockCopy(offsetBytes, 0, payload, 8, 4);

                SetPropertyExtendedRaw(ExtendedVideoProperty.HostTime, payload);
            }, "time to camera", "send");
        }

        /// <summary>
        /// The getter rounds element 0 to a byte. A byte outside StorageOps, or an empty array,
        /// reads as BrowseOff, and a double outside 0-255 makes Convert.ToByte throw, which also
        /// yields BrowseOff.
        /// </summary>
        public static StorageOps StorageBrowseOperation
        {
            get => SafeExecute(() =>
            {
                var values = GetPropertyExtended(ExtendedVideoProperty.BrowseMassStorage);
                if (values is null || values.Length == 0)
                {
                    return StorageOps.BrowseOff;
                }

                var rawValue = Convert.ToByte(values[ArrIndexValue]);
                return Enum.IsDefined(typeof(StorageOps), rawValue)
                    ? (StorageOps)rawValue
                    : StorageOps.BrowseOff;
            }, $"{ToDisplayName(ExtendedVideoProperty.BrowseMassStorage)} state", StorageOps.BrowseOff);
            // A failure is reported as "Failed to browse storage".
            set => SafeExecute(() => SetPropertyExtended(ExtendedVideoProperty.BrowseMassStorage, [Convert.ToDouble(value)]), "storage", "browse");
        }
        /// <summary>
        /// Whatever value is assigned, the setter sends StorageOps.Format (3) to the FormatSD
        /// control, so assigning false also starts a format request.
        /// </summary>
        public static bool IsSDFormatOn
        {
            set => SafeExecute(() => SetPropertyExtended(ExtendedVideoProperty.FormatSD, [Convert.ToDouble(StorageOps.Format)]), "SD card", "format");
        }

        /// <summary>
        /// Expects at least 19 elements, each converted to a byte: 0 is the SD state, 1-8 the total
        /// size and 9-16 the available size as host-order ulongs, 17 the recording flag (nonzero is
        /// true), and 18 the operation state. Fewer elements give the default status, and an
        /// element outside 0-255 throws, which SafeExecute also turns into the default.
        /// </summary>
        public static SystemStatus CameraStatus
        {
            get => SafeExecute(() =>
            {
                var values = GetPropertyExtended(ExtendedVideoProperty.StatusSystem);
                if (values is null || values.Length < 19)
                {
                    return new SystemStatus(SdState.Absent, 0, 0, false, OpsState.Idle);
                }

                var bytes = values.Select(Convert.ToByte).ToArray();
                // The length checks always pass after the 19-element guard above. Only the
                // Enum.IsDefined tests can swap in 0, which is Absent or Idle.
                var status = bytes.Length > 0 && Enum.IsDefined(typeof(SdState), bytes[0]) ? bytes[0] : (byte)0;
                var opsState = bytes.Length > 18 && Enum.IsDefined(typeof(OpsState), bytes[18]) ? bytes[18] : (byte)0;

                return new SystemStatus(
                    (SdState)status,
                    BitConverter.ToUInt64(bytes, 1),
                    BitConverter.ToUInt64(bytes, 9),
                    Convert.ToBoolean(bytes[17]),
                    (OpsState)opsState
                );
            }, "camera status", new SystemStatus(SdState.Absent, 0, 0, false, OpsState.Idle));
        }

        /// <summary>
        /// Sets the Id for later DirectISP reads without sending anything and without the 1-4
        /// character check the setter applies. Longer Ids are cut to their first four ASCII bytes
        /// when the request is built.
        /// </summary>
        public static void PrepareIspGet(string id)
        {
            _lastIspId = id;
        }

        /// <summary>
        /// The getter is not a plain read. It resends an 8-byte Get request for the Id stored by
        /// the setter or PrepareIspGet, with the value bytes left zero, then reads the response.
        /// Each call sends one request.
        /// </summary>
        public static IspPayload DirectISP
        {
            get
            {
                try
                {
                    // Get latest value for the Id that was set
                    if (string.IsNullOrEmpty(_lastIspId))
                    {
                        return new IspPayload(string.Empty, 0, 0);
                    }

                    // Prepare request payload
                    var request = new byte[IspPayloadSize];
                    // PadRight only lengthens, so the copy is limited to IspIdLength bytes.
                    // Characters outside ASCII become '?' through ASCII encoding.
                    Buffer.BlockCopy(System.Text.Encoding.ASCII.GetBytes(_lastIspId.PadRight(IspIdLength, '\0')), 0, request, 0, IspIdLength);
                    // Always a Get, so a read after a Set does not write zero to the register.
                    request[IspOpOffset] = (byte)IspOp.Get;
                    request[IspUnusedOffset] = 0;

                    // Set the request
                    SetPropertyExtendedRaw(ExtendedVideoProperty.DirectISP, request);

                    // Get the response
                    var result = GetPropertyExtended(ExtendedVideoProperty.DirectISP);
                    // A response shorter than 8 elements keeps the stored Id but reports Value 0
                    // and Op 0.
                    if (result is null || result.Length < IspPayloadSize)
                    {
                        return new IspPayload(_lastIspId, 0, 0);
                    }

                    // Elements past 8 are ignored. Each element must be within 0-255, or
                    // Convert.ToByte throws into the catch below.
                    var bytes = result.Take(IspPayloadSize).Select(Convert.ToByte).ToArray();
                    // The Id is taken from the device response, not from _lastIspId, with trailing
                    // NUL padding removed.
                    var id = System.Text.Encoding.ASCII.GetString(bytes, 0, IspIdLength).TrimEnd('\0');
                    var value = BitConverter.ToUInt16(bytes, IspValueOffset);
                    var op = bytes[IspOpOffset];

                    return new IspPayload(id, value, op);
                }
                catch (Exception ex)
                {
                    LogAndRaiseCameraError("read ISP register", ex);
                    return new IspPayload(string.Empty, 0, 0);
                }
            }
            set
            {
                try
                {
                    // The check runs before _lastIspId changes, so an invalid Id leaves the
                    // previous Id in place for reads.
                    if (string.IsNullOrEmpty(value.Id) || value.Id.Length > IspIdLength)
                    {
                        throw new ArgumentException($"ID must be 1-{IspIdLength} characters");
                    }

                    // Store the Id for the next get operation
                    _lastIspId = value.Id;

                    var payload = new byte[IspPayloadSize];
                    Buffer.BlockCopy(System.Text.Encoding.ASCII.GetBytes(value.Id.PadRight(IspIdLength, '\0')), 0, payload, 0, IspIdLength);
                    Buffer.BlockCopy(BitConverter.GetBytes(value.Value), 0, payload, IspValueOffset, sizeof(ushort));
                    payload[IspOpOffset] = value.Op;
                    payload[IspUnusedOffset] = 0;

                    SetPropertyExtendedRaw(ExtendedVideoProperty.DirectISP, payload);
                }
                catch (ArgumentException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    LogAndRaiseCameraError("write ISP register", ex);
                }
            }
        }

        public static OpsState FWUpgradeState
        {
            get => SafeExecute(() =>
            {
                var values = GetPropertyExtended(ExtendedVideoProperty.FWUpgrade);
                // An empty or null array throws here, and SafeExecute returns Idle. The byte is
                // cast directly, without the Enum.IsDefined check that the status parsing uses.
                var rawValue = Convert.ToByte(values[ArrIndexValue]);
                return (OpsState)rawValue;
            }, $"{ToDisplayName(ExtendedVideoProperty.FWUpgrade)} state", OpsState.Idle);
        }

        /// <summary>
        /// Each FwOps value is sent as a one-element double array to the FWUpgrade control.
        /// </summary>
        public static void SetFWUpgradeOp(FwOps op)
        {
            SafeExecute(() => SetPropertyExtended(ExtendedVideoProperty.FWUpgrade, [Convert.ToDouble(op)]), "firmware upgrade", "set");
        }

        public static GetInfoPayload GetInfo
        {
            // Each read sends the stored request again and then reads. The state is kept in
            // _lastInfoId and _hasGetInfoRequest, which the setter writes. On failure the fallback
            // reports VersionFW even when another Id was requested.
            get => SafeExecute(() =>
            {
                if (!_hasGetInfoRequest)
                {
                    return new GetInfoPayload(InfoID.VersionFW, string.Empty);
                }

                var request = new byte[GetInfoPayloadSize];
                // ArrIndexValue (0) doubles as a byte offset here. The info Id goes in byte 0 and
                // the other 19 bytes stay zero.
                request[ArrIndexValue] = (byte)_lastInfoId;
                SetPropertyExtendedRaw(ExtendedVideoProperty.GetInfo, request);

                var result = GetPropertyExtended(ExtendedVideoProperty.GetInfo);
                if (result is null || result.Length == 0)
                {
                    return new GetInfoPayload(_lastInfoId, string.Empty);
                }

                // Only the first 20 elements are parsed, and each must fit in a byte, or
                // Convert.ToByte throws and the fallback is returned.
                var payload = result.Take(GetInfoPayloadSize).Select(Convert.ToByte).ToArray();
                var text = ParseLineTerminatedAscii(payload);
                return new GetInfoPayload(_lastInfoId, text);
            }, "get info", new GetInfoPayload(InfoID.VersionFW, string.Empty));
            set => SafeExecute(() =>
            {
                // The state is stored before the native write. If that write fails, later reads
                // still request this Id.
                _lastInfoId = value.Id;
                _hasGetInfoRequest = true;

                var request = new byte[GetInfoPayloadSize];
                request[ArrIndexValue] = (byte)value.Id;
                SetPropertyExtendedRaw(ExtendedVideoProperty.GetInfo, request);
            }, "get info");
        }

        /// <summary>
        /// Cuts the text at the first '\n', or at the first '\r' if there is no '\n', or uses the
        /// whole buffer. Trailing NUL, CR and LF are then trimmed. For example, the bytes "abc\r\n"
        /// followed by NULs find '\n' at index 4, decode "abc\r" and return "abc". NULs inside the
        /// text are kept.
        /// </summary>
        private static string ParseLineTerminatedAscii(byte[] payload)
        {
            if (payload is null || payload.Length == 0)
            {
                return string.Empty;
            }

            var terminatorIndex = Array.IndexOf(payload, (byte)'\n');
            if (terminatorIndex < 0)
            {
                terminatorIndex = Array.IndexOf(payload, (byte)'\r');
            }

            if (terminatorIndex < 0)
            {
                terminatorIndex = payload.Length;
            }

            return System.Text.Encoding.ASCII.GetString(payload, 0, terminatorIndex).TrimEnd('\0', '\r', '\n');
        }

        /// <summary>
        /// Null is sent as an empty string. Any exception makes the method return false after
        /// logging, without raising CameraError.
        /// </summary>
        public static bool SetPreferredCameraInstanceId(string instanceId)
        {
            return SafeExecute(() => SetPreferredCameraInstanceIdNative(instanceId ?? string.Empty),
                "preferred camera instance", false, "set");
        }
    }
}
