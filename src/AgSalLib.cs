/*
 * Wraps the native agSal.dll through platform invoke so managed code can connect to sensors, list
 * them, and run IQ data streams. The extern declarations pass handles straight through:
 * salConnectSensor fills a sensor handle, salIqOpenDataStream takes that handle and fills a stream
 * handle, and the salIq* calls take the stream handle. Managed wrappers sit beside some externs
 * and turn raw results into typed values, strings, arrays or a SensorStatus object. The two
 * salIqGetData overloads share static buffers, so the array a call returns is overwritten by the
 * next call to the same overload. The nested enums and sequential structs mirror native layouts,
 * so their member order and sizes must not change.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace AgSal
{
    /// <summary>
    /// Sealed holder for static entry points and nested interop types; it has no instance state of
    /// its own.
    /// </summary>
    public sealed class AgSalLib
    {

        /// <summary>
        /// These lengths are SizeConst values for ByValTStr fields below, so they fix the inline
        /// byte widths of the marshalled structs and must match the native layouts.
        /// </summary>
        public const int MAX_SENSOR_NAME                = 64;
        public const int MAX_SENSOR_HOSTNAME            = 64;
        public const int MAX_GEOGRAPHIC_DATUM           = 64;
        public const int MAX_UNIT                       = 32;
        const int AgSalSensorStatusSize                 = 2048;

        /// <summary>
        /// Per-transfer sample caps by protocol; the TCP cap is eight times the UDP cap.
        /// </summary>
        public const int MAX_SAMPLES_PER_TRANSFER_TCP   = 32768;
        public const int MAX_SAMPLES_PER_TRANSFER_UDP   = 4096;

        /// <summary>
        /// 65536 ints is 262144 bytes, which holds 32768 Complex32 samples at 8 bytes each (the TCP
        /// cap). The short buffer below holds 32768 Complex16 samples at 4 bytes each. Both are
        /// shared by every caller of their overload.
        /// </summary>
        static int[] dataBufferInt = new int[65536];
        static short[] dataBufferShort = new short[65536];


        #region proxies
        /// <summary>
        /// On success the native side writes the new handle into sensorHandle. The strings go out
        /// as ANSI, and bool uses the default 4-byte Win32 BOOL marshalling.
        /// </summary>
        [DllImport("agSal.dll", CharSet = CharSet.Ansi)]
        public static extern SalError salConnectSensor(
            ref UInt32 sensorHandle,
            string sensorName,
            string applicationName,
            bool stopCurrentApp);


        /// <summary>
        /// Takes the handle produced by salConnectSensor.
        /// </summary>
        [DllImport("agSal.dll", CharSet = CharSet.Ansi)]
        public static extern SalError        
            salDisconnectSensor(
            UInt32 sensorHandle);


        /// <summary>
        /// Reports through its SalError result whether the handle is still usable, without changing
        /// it.
        /// </summary>
        [DllImport("agSal.dll", CharSet = CharSet.Ansi)]
        public static extern SalError salValidSensorHandle(UInt32 sensorHandle);


        /// <summary>
        /// Selects a Service for the connected sensor by its handle.
        /// </summary>
        [DllImport("agSal.dll", CharSet = CharSet.Ansi)]
        public static extern SalError
            salSetService(
            UInt32 sensorHandle, 
            Service service);


        /// <summary>
        /// Fills streamHandle for use by the other salIq* calls. The callback delegate is turned
        /// into a native function pointer, so the caller must keep the delegate instance referenced
        /// for as long as the stream may call it, or the garbage collector can reclaim it.
        /// </summary>
        [DllImport("agSal.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern SalError salIqOpenDataStream(
            ref UInt32 streamHandle, 
            UInt32 sensorHandle, 
            DataProtocol protocol, 
            SAL_IQ_DATA_CALLBACK callback, 
            UInt32 workspace);


        /// <summary>
        /// Takes the stream handle from salIqOpenDataStream.
        /// </summary>
        [DllImport("agSal.dll", CharSet = CharSet.Ansi)]
        public static extern SalError
            salIqCloseDataStream(
            UInt32 dataStreamHandle);


        /// <summary>
        /// The struct is passed by pointer, so the native side reads the sequential IqParameters
        /// layout field by field.
        /// </summary>
        [DllImport("agSal.dll", CharSet = CharSet.Ansi)]
        public static extern SalError salIqSetParameters(
            UInt32 salDataStreamHandle, 
            ref IqParameters iqParm);


        /// <summary>
        /// IqArg is passed by pointer in its sequential layout.
        /// </summary>
        [DllImport("agSal.dll", CharSet = CharSet.Ansi)]
        public static extern SalError salIqStart(
            UInt32 salDataStreamHandle, 
            ref IqArg arg);


        [DllImport("agSal.dll", CharSet = CharSet.Ansi)]
        public static extern SalError salIqStop(
            UInt32 salDataStreamHandle);


        /// <summary>
        /// Each of these three calls sends one value for one setting by stream handle, instead of a
        /// whole IqParameters struct.
        /// </summary>
        [DllImport("agSal.dll", CharSet = CharSet.Ansi)]
        public static extern SalError salIqAdjustCenterFrequency(
            UInt32 salDataStreamHandle, 
            double cfreq);


        [DllImport("agSal.dll", CharSet = CharSet.Ansi)]
        public static extern SalError salIqAdjustAttenuation(
            UInt32 salDataStreamHandle, 
            double attenuation);


        [DllImport("agSal.dll", CharSet = CharSet.Ansi)]
        public static extern SalError salIqAdjustAntenna(
            UInt32 salDataStreamHandle, 
            UInt32 antenna);


        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error be read right after the call.
        /// </summary>
        [DllImport("agSal.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern SalError salIqSendCommand(
            UInt32 salDataStreamHandle, 
            IqCommand command);


        /// <summary>
        /// Integer form of the attribute query. The double overload below binds the same export,
        /// and C# picks between them by the ref type. The caller must choose the overload whose
        /// size (4 or 8 bytes) matches the attribute.
        /// </summary>
        [DllImport("agSal.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern SalError salIqGetAttribute(
            UInt32 salDataStreamHandle, 
            IqAttribute attribute, 
            ref int val);


        /// <summary>
        /// Reads STATE through the integer overload and casts it. For example, a raw 3 becomes
        /// IqState.Streaming (None 0, Init 1, Stopped 2, Streaming 3). On error, state is left as
        /// the caller passed it.
        /// </summary>
        public static SalError salIqGetState(
            UInt32 salDataStreamHandle, 
            ref IqState state)
        {
            int stateValue = 0;

            SalError err = salIqGetAttribute(salDataStreamHandle, IqAttribute.STATE, ref stateValue);
            if (err != SalError.SAL_ERR_NONE)
                return err;

            state = (IqState)stateValue;
            return SalError.SAL_ERR_NONE;
        }


        /// <summary>
        /// Double form of salIqGetAttribute; the native side writes 8 bytes into val.
        /// </summary>
        [DllImport("agSal.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern SalError salIqGetAttribute(
            UInt32 salDataStreamHandle, 
            IqAttribute attribute, 
            ref double val);


        /// <summary>
        /// Binds the salIqGetData export for 32-bit data. The int[] is blittable, so it is pinned
        /// and passed as a pointer to its first element, and maxDataBytes tells the native side how
        /// much room there is.
        /// </summary>
        [DllImport("agSal.dll", EntryPoint = "salIqGetData", CharSet = CharSet.Ansi)]
        public static extern SalError GetDataInt(
            UInt32 salDataStreamHandle, 
            ref IqDataHeader iqHeader, 
            int[] data, 
            UInt32 maxDataBytes);



        /// <summary>
        /// Fills the shared 65536-int buffer and hands back that same array, not a copy, so a later
        /// call overwrites what the caller holds. The array length is always 65536. With two ints
        /// per sample (see BytesPerSample), only the first 2 * numSamples entries come from this
        /// transfer.
        /// </summary>
        public static SalError salIqGetData(
            UInt32 salDataStreamHandle, 
            ref IqDataHeader dataHeader, 
            ref int[] data)
        {
            // 65536 * 4 gives 262144 bytes, the full capacity of the shared int buffer.
            UInt32 dataBufferBytes = (uint)(dataBufferInt.Length * sizeof(Int32));

            SalError err = GetDataInt(
                salDataStreamHandle, 
                ref dataHeader, 
                dataBufferInt, 
                dataBufferBytes);

            if (err != SalError.SAL_ERR_NONE)
                return err;

            // The type check runs only when samples arrived. A zero-sample header yields a null
            // array with SAL_ERR_NONE, so callers must check for null.
            if (dataHeader.numSamples > 0)
            {
                // The buffer has already been filled by the time this throws, and the exception is
                // a plain Exception, not a SalError result.
                if (dataHeader.dataType != AgSalLib.DataType.Complex32)
                {
                    throw new Exception("salIqGetData: data not 32 bit integer");
                }

                data = dataBufferInt;
            }
            else
            {
                data = null;
            }
            return err;
        }


        /// <summary>
        /// Same export as GetDataInt, bound to a short[] so 16-bit samples land in a short buffer.
        /// </summary>
        [DllImport("agSal.dll", EntryPoint = "salIqGetData", CharSet = CharSet.Ansi)]
        public static extern SalError salIqGetDataShort(
            UInt32 salDataStreamHandle, 
            ref IqDataHeader iqHeader, 
            short[] data, 
            UInt32 maxDataBytes);

        /// <summary>
        /// Mirrors the int overload: it uses the shared short buffer of 131072 bytes (65536 * 2),
        /// returns that buffer itself, and throws unless the header says Complex16.
        /// </summary>
        public static SalError salIqGetData(
            UInt32 salDataStreamHandle, 
            ref IqDataHeader dataHeader, 
            ref short[] data)
        {
            UInt32 dataBufferBytes = (uint)(dataBufferShort.Length * sizeof(Int16));

            SalError err = salIqGetDataShort(
                salDataStreamHandle, 
                ref dataHeader, 
                dataBufferShort, 
                dataBufferBytes);

            if (err != SalError.SAL_ERR_NONE)
                return err;

            // As in the int overload, zero samples give a null array, and a type mismatch throws
            // only after the buffer is written.
            if (dataHeader.numSamples > 0)
            {
                if (dataHeader.dataType != AgSalLib.DataType.Complex16)
                {
                    throw new Exception("salIqGetData: data not 16 bit integer");
                }
                data = dataBufferShort;
            }
            else
            {
                data = null;
            }

            return err;
        }

        /// <summary>
        /// Returns a plain int rather than SalError. sensorList receives a list handle, and
        /// numSensors is marshalled in both directions.
        /// </summary>
        [DllImport("agSal.dll", CharSet = CharSet.Ansi)]
        public static extern int salOpenSensorList(
            ref int sensorList, 
            [In, Out]ref int numSensors);


        /// <summary>
        /// Takes the list handle from salOpenSensorList.
        /// </summary>
        [DllImport("agSal.dll", CharSet = CharSet.Ansi)]
        public static extern int salCloseSensorList(int sensorList);


        /// <summary>
        /// Fills one SensorStatusStructure per call from the list handle.
        /// </summary>
        [DllImport("agSal.dll")]
        public static extern SalError salGetNextSensor(
            int sensorList, 
            ref SensorStatusStructure sensorStatus);


        /// <summary>
        /// Returns null on any non-zero SalError, so a loop can stop at the first null. The
        /// specific error code is not passed on.
        /// </summary>
        static public SensorStatus salGetNextSensor(int sensorList)
        {
            SensorStatusStructure sensorStatus = new SensorStatusStructure();
            SalError Err = salGetNextSensor(sensorList, ref sensorStatus);
            if (Err != SalError.SAL_ERR_NONE)
                return null;

            return new SensorStatus(sensorStatus);
        }


        /// <summary>
        /// Strings go out as ANSI. The port is a signed 16-bit value.
        /// </summary>
        [DllImport("agSal.dll", EntryPoint = "salSetSMSAddress", CharSet = CharSet.Ansi)]
        public static extern SalError SetSMSAddress(
            string hostname, 
            short port, 
            string directory);


        /// <summary>
        /// The caller sizes the byte buffer, and sizeInBytes tells the native side how many bytes
        /// it may write.
        /// </summary>
        [DllImport("agSal.dll", EntryPoint = "salGetSensorAttribute", CharSet = CharSet.Ansi)]
        public static extern SalError salGetSensorAttributeRaw(
            uint sensorHandle,
            SensorAttribute sensorAttribute,
            Byte[] val,
            int sizeInBytes);


        /// <summary>
        /// Lets only the six attributes listed below through as doubles. Any other attribute throws
        /// before the native call, and val is assigned only when the call returns SAL_ERR_NONE.
        /// </summary>
        public static SalError salGetSensorAttribute(
            uint sensorHandle,
            SensorAttribute sensorAttribute,
            ref double val)
        {
            switch (sensorAttribute)
            {
                default:
                    throw new Exception("salGetSensorAttribute: " + sensorAttribute.ToString() + " is not a double");
                case SensorAttribute.COMPLEX_SAMPLE_RATE_MAX:
                case SensorAttribute.MEASURABLE_FREQ_MIN:
                case SensorAttribute.MEASURABLE_FREQ_MAX:
                case SensorAttribute.CENTER_FREQ_MIN:
                case SensorAttribute.CENTER_FREQ_MAX:
                case SensorAttribute.CENTER_FREQ_RESOLUTION:
                    break;
            }

            // An 8-byte buffer matches sizeof(double). BitConverter reads it in the machine's byte
            // order.
            byte[] valueBytes = new byte[sizeof(double)];
            SalError err = salGetSensorAttributeRaw(
                sensorHandle, 
                sensorAttribute, 
                valueBytes, 
                valueBytes.Length);

            if (err == SalError.SAL_ERR_NONE)
                val = BitConverter.ToDouble(valueBytes, 0);

            return err;
        }


        /// <summary>
        /// Takes a sensor handle and returns its result as a SalError.
        /// </summary>
        [DllImport("agSal.dll", CharSet = CharSet.Ansi)]
        public static extern SalError salGetErrno(
            uint sensorHandle);


        /// <summary>
        /// Writes a NUL-terminated ANSI message into the caller's array, up to arrayLength bytes.
        /// </summary>
        [DllImport("agSal.dll", EntryPoint = "salGetErrorString", CharSet = CharSet.Ansi)]
        public static extern SalError salGetErrorStringRaw(
            SalError salError, 
            Localization language, 
            Byte[] errorStringArray, 
            ushort arrayLength);

        /// <summary>
        /// Uses a fixed 512-byte buffer and ignores the native return code, then decodes up to the
        /// first zero byte.
        /// </summary>
        public static string salGetErrorString(SalError salError, Localization language)
        {
            const int len = 512;
            byte[] buf = new byte[len];
            salGetErrorStringRaw(salError, language, buf, len);
            return BytesToString(buf, 0);
        }

        /// <summary>
        /// Scans from offset to the first zero byte and decodes that span as ASCII, so bytes above
        /// 127 come out as '?'. For example, bytes 0x41 0x42 0x00 give "AB". If no zero byte
        /// follows offset, the index runs past the array and throws IndexOutOfRangeException.
        /// </summary>
        public static string BytesToString(byte[] data, int offset)
        {
            int len = 0;
            while (data[offset + len] != 0)
                len++;
            return System.Text.Encoding.ASCII.GetString(data, offset, len);
        }


        /// <summary>
        /// Writes the library version into the int passed by reference.
        /// </summary>
        [DllImport("agSal.dll", CharSet = CharSet.Ansi)]
        public static extern void salGetVersion(ref int version);


        /// <summary>
        /// As with the IQ callback, the delegate becomes a native pointer, so the caller must keep
        /// it referenced while events can arrive. The workspace value is passed along with the
        /// registration.
        /// </summary>
        [DllImport("agSal.dll", CharSet = CharSet.Ansi)]
        public static extern SalError salRegisterEventHandler(
            uint sensorHandle,
            SAL_EVENT_CALLBACK callback,
            uint workspace);
        #endregion



        #region Enums
        /// <summary>
        /// Zero means success and every error is negative. SAL_ERR_NUM and SAL_ERR_QUEUE_EMPTY
        /// share -32, so Enum.ToString on -32 may print either name.
        /// </summary>
        public enum SalError
        {
            SAL_ERR_NONE = 0,
            SAL_ERR_NOT_IMPLEMENTED = -1,
            SAL_ERR_UNKNOWN = -2,
            SAL_ERR_BUSY = -3,
            SAL_ERR_TRUNCATED = -4,
            SAL_ERR_ABORTED = -5,
            SAL_ERR_RPC_NORESULT = -6,
            SAL_ERR_RPC_FAIL = -7,
            SAL_ERR_PARAM = -8,
            SAL_ERR_MEAS_IN_PROGRESS = -9,
            SAL_ERR_NO_RESULT = -10,
            SAL_ERR_SENSOR_NAME_EXISTS = -11,
            SAL_ERR_INVALID_CAL_FILE = -12,
            SAL_ERR_NO_SUCH_ANTENNAPATH = -13,
            SAL_ERR_INVALID_SENSOR_NAME = -14,
            SAL_ERR_INVALID_MEASUREMENT_ID = -15,
            SAL_ERR_INVALID_REQUEST = -16,
            SAL_ERR_MISSING_MAP_PARAMETERS = -17,
            SAL_ERR_TOO_LATE = -18,
            SAL_ERR_HTTP_TRANSPORT = -19,
            SAL_ERR_NO_SENSORS = -20,
            SAL_ERR_NOT_ENOUGH_TIMESERIES = -21,
            SAL_ERR_NATIVE = -22,
            SAL_ERR_BAD_SENSOR_LOCATION = -23,
            SAL_ERR_DATA_CHANNEL_OPEN = -24,
            SAL_ERR_DATA_CHANNEL_NOT_OPEN = -25,
            SAL_ERR_SOCKET_ERROR = -26,
            SAL_ERR_SENSOR_NOT_CONNECTED = -27,
            SAL_ERR_NO_DATA_AVAILABLE = -28,
            SAL_ERR_NO_SMS = -29,
            SAL_ERR_BUFFER_TOO_SMALL = -30,
            SAL_ERR_DIAGNOSTIC = -31,
            SAL_ERR_QUEUE_EMPTY = -32,
            /// <summary>
            /// Shares its value with SAL_ERR_QUEUE_EMPTY above.
            /// </summary>
            SAL_ERR_NUM = -32,
        }


        /// <summary>
        /// SensorStatus.Mode casts the native Int16 currentMode straight into this enum.
        /// </summary>
        public enum MeasurementMode
        {
            None = 0,
            SpectrumMonitoring = 1,
            WaveformMonitoring = 2,
            TdoaWaveformMonitoring = 3,
            Error = 65536,
        }


        /// <summary>
        /// Single-bit flags tested against signalAnalyzerAlarms by the SensorStatus properties.
        /// </summary>
        public enum StatusBits
        {
            StatusNotRead = 1 << 0,
            CommunicationDown = 1 << 1,
            PowerQuestionable = 1 << 2,
            FrequencyQuestionable = 1 << 3,
            TemperatureQuestionable = 1 << 4,
            CalibrationQuestionable = 1 << 5,
        }

        /// <summary>
        /// Flags tested against timeSyncAlarms. Bits 4 to 6 have no name here, and the last two sit
        /// at bits 7 and 8.
        /// </summary>
        public enum TimeSyncAlarmBits
        {
            TimeNotSet = 1 << 0,
            TimeErrorLarge = 1 << 1,
            GpsTimeQuestionable = 1 << 2,
            GpsCommunicationDown = 1 << 3,
            GpsPositionQuestionable = 1 << 7,
            GpsMobileMode = 1 << 8,
        }


        public enum GpsMode
        {
            Static = 0,
            Mobile = 1,
        }


        /// <summary>
        /// Values are ordinal from zero. NumService is the count of real services, not a service.
        /// </summary>
        public enum Service
        {
            None = 0,
            IQ,
            Diagnostics,
            NumService
        }


        /// <summary>
        /// Each member's ordinal is the code sent to salIqGetAttribute, so inserting or reordering
        /// members changes what is queried. NUM_ATTRIBUTES is the count.
        /// </summary>
        public enum IqAttribute
        {
            DELAY_MAX_SECONDS = 0,
            DELAY_SECONDS,
            LAST_SEQUENCE_NUMBER,
            STATE,
            USER_STREAM_ID,
            XFER_SAMPLES_MAX,
            XFER_BYTES_MAX,
            NUM_SAMPLES,
            SAMPLE_RATE,
            CENTER_FREQUENCY,
            ATTENUATION,
            PREAMP,
            ANTENNA,
            IQ_MODE,
            DATA_TYPE,
            NUM_ATTRIBUTES,
        }


        /// <summary>
        /// Ordinals match the integer read through IqAttribute.STATE in salIqGetState.
        /// </summary>
        public enum IqState
        {
            None = 0,
            Init,
            Stopped,
            Streaming,
            WaitingForTrigger,
            BlockAcquisition,
            BlockTransfer,
            NumIqState,
        }


        /// <summary>
        /// Explicitly int-backed so it fills one 4-byte slot in IqParameters.
        /// </summary>
        public enum IqMode : int
        {
            Stream = 0,
            Block = 1,
            NumIqMode = 2,
        }


        /// <summary>
        /// Selects the sample width. Complex32 pairs two Int32 values (8 bytes) and Complex16 pairs
        /// two Int16 values (4 bytes), as BytesPerSample computes.
        /// </summary>
        public enum DataType
        {
            Complex32 = 0,
            Complex16,
            NumDataType,
        }


        /// <summary>
        /// FlushBuffer is 0, the only command value.
        /// </summary>
        public enum IqCommand
        {
            FlushBuffer,
        }


        /// <summary>
        /// UDP is 0 and TCP is 1. NumProtocol is the count.
        /// </summary>
        public enum DataProtocol
        {
            UDP,
            TCP,
            NumProtocol,
        }


        /// <summary>
        /// Ordinals are the codes passed to salGetSensorAttributeRaw, so member order must stay
        /// fixed. Only six of them are accepted by the double wrapper.
        /// </summary>
        public enum SensorAttribute : int
        {
            COMPLEX_SAMPLE_RATE_MAX = 0,
            DECIMATION_MAX,
            DECIMATION_TYPE,
            FREQ_SPAN_FULL,
            FREQ_SPAN_DECIMATING,
            MEASURABLE_FREQ_MIN,
            MEASURABLE_FREQ_MAX,
            CENTER_FREQ_MIN,
            CENTER_FREQ_MAX,
            CENTER_FREQ_RESOLUTION,
            RESAMPLER_CAPABILITY,
            ATTENUATION_MIN,
            ATTENUATION_MAX,
            ATTENUATION_STEP,
            PREAMPLIFIER_CAPABILITY,
            IQ_CHANNELS_MAX,
            IQ_SAMPLES_MIN,
            IQ_SAMPLES_MAX_16BIT,
            IQ_SAMPLES_MAX_32BIT,
            SAMPLES_PER_XFER_MAX_TCP,
            SAMPLES_PER_XFER_MAX_UDP,
            MODEL_NUMBER,
            SERIAL_NUMBER,
            NUM_ATTRIBUTES,
        };

        /// <summary>
        /// English (0) is the only language code.
        /// </summary>
        public enum Localization
        {
            English = 0,
        };
#endregion

        #region Structs
        /// <summary>
        /// Event record handed to SAL_EVENT_CALLBACK. Each ByValTStr field is an inline 81-byte
        /// ANSI array, so message and name hold up to 80 characters plus the terminator.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Event
        {
            public UInt32 type;
            public UInt32 time;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 81)]
            public string message;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 81)]
            public string name;
        }

        /// <summary>
        /// Embedded inline in IqDataHeader, so field order and types must match the native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Gps
        {
            public UInt32 version;
            public UInt32 timestampSeconds;
            public UInt32 timestampNSeconds;
            public UInt32 valid;
            public UInt32 changeIndicator;
            public double latitude;
            public double longitude;
            public double altitude;
            public double speed;
            public double heading;
            public double trackAngle;
            public double magneticVariation;

            /// <summary>
            /// The bit values do not follow field order: altitude is 0x40, after magnetic variation
            /// at 0x20.
            /// </summary>
            public const int GPS_INDICATOR_LATITUDE            = 0x00000001;
            public const int GPS_INDICATOR_LONGITUDE           = 0x00000002;
            public const int GPS_INDICATOR_ALTITUDE            = 0x00000040;
            public const int GPS_INDICATOR_SPEED               = 0x00000004;
            public const int GPS_INDICATOR_HEADING             = 0x00000008;
            public const int GPS_INDICATOR_TRACK_ANGLE         = 0x00000010;
            public const int GPS_INDICATOR_MAGNETIC_VARIATION  = 0x00000020;

            /// <summary>
            /// Each property masks changeIndicator with one bit. For example, changeIndicator 0x41
            /// makes LatitudeChanged and AltitudeChanged true and the rest false.
            /// </summary>
            public bool LatitudeChanged { get { return (changeIndicator & GPS_INDICATOR_LATITUDE) != 0; } }
            public bool LongitudeChanged { get { return (changeIndicator & GPS_INDICATOR_LONGITUDE) != 0; } }
            public bool AltitudeChanged { get { return (changeIndicator & GPS_INDICATOR_ALTITUDE) != 0; } }
            public bool SpeedChanged { get { return (changeIndicator & GPS_INDICATOR_SPEED) != 0; } }
            public bool HeadingChanged { get { return (changeIndicator & GPS_INDICATOR_HEADING) != 0; } }
            public bool TrackAngleChanged { get { return (changeIndicator & GPS_INDICATOR_TRACK_ANGLE) != 0; } }
            public bool MagneticVariationChanged { get { return (changeIndicator & GPS_INDICATOR_MAGNETIC_VARIATION) != 0; } }
        }


        /// <summary>
        /// Header filled by salIqGetData and passed to the IQ data callback. Two separate flag sets
        /// live here: the salSTATE_ bits are read from stateEventIndicator and the salCHANGE_ bits
        /// from changeIndicator.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct IqDataHeader
        {
            public const int salSTATE_SAMPLE_LOSS = 1 << 0;
            public const int salSTATE_OVER_RANGE = 1 << 1;
            public const int salSTATE_BLOCK_MEASUREMENT_ERROR = 1 << 2;
            public const int salSTATE_SETUP_NOT_USER = 1 << 3;
            public const int salSTATE_LAST_BLOCK = 1 << 4;

            public const int salCHANGE_BANDWIDTH = 1 << 0;
            public const int salCHANGE_RF_REF_FREQ = 1 << 1;
            public const int salCHANGE_SCALE_TO_VOLTS = 1 << 2;
            public const int salCHANGE_DATA_FULL_SCALE = 1 << 3;
            public const int salCHANGE_ATTENUATION = 1 << 4;
            public const int salCHANGE_SAMPLE_RATE = 1 << 5;
            public const int salCHANGE_TEMPERATURE = 1 << 6;
            public const int salCHANGE_ANTENNA = 1 << 7;

            // From AMR header struct
            public UInt32 version;
            public UInt32 sequenceNumber;
            public UInt32 numSamples;
            /// <summary>
            /// The salIqGetData wrappers compare this against Complex32 or Complex16 before handing
            /// back samples.
            /// </summary>
            public DataType dataType;
            public UInt32 streamIdentifier;
            public UInt32 userStreamId;
            public UInt32 timestampSec;
            public UInt32 timestampNsec;

            /// <summary>
            /// Holds the salSTATE_ bits tested by the Is* properties.
            /// </summary>
            public uint stateEventIndicator;

            public UInt32 rfStatus;
            public UInt32 changeIndicator;
            public UInt32 antenna;
            public Double bandwidth;
            public Double centerFrequency;
            public Double scaleToVolts;
            public Double dataFullScale;
            public Double attenuation;
            public Double sampleRate;
            public Double temperature;
            /// <summary>
            /// Embedded by value, so the whole Gps layout sits inline at this point in the header.
            /// </summary>
            public Gps gps;
            public int pSamples;
            private int reserved;

            /// <summary>
            /// Adds timestampSec to the Unix epoch. The DateTime kind is Unspecified even though
            /// the value is UTC, and nanoseconds are dropped (see TimeFractionalSeconds). For
            /// example, timestampSec 90 gives the epoch plus 1 minute 30 seconds.
            /// </summary>
            public DateTime TimeUtc
            {
                get
                {
                    DateTime t = new DateTime(1970, 1, 1, 0, 0, 0);
                    t = t.AddSeconds(timestampSec);
                    return t;
                }
            }

            /// <summary>
            /// ToLocalTime treats an Unspecified value as UTC, so this converts the same
            /// epoch-based time to the machine's zone.
            /// </summary>
            public DateTime TimeLocal
            {

                get
                {
                    DateTime t = new DateTime(1970, 1, 1, 0, 0, 0);
                    t = t.AddSeconds(timestampSec);
                    return t.ToLocalTime();
                }
            }

            /// <summary>
            /// For example, timestampNsec 250000000 gives 0.25.
            /// </summary>
            public double TimeFractionalSeconds
            {
                get
                {
                    // convert nanoseconds to fractional seconds
                    return ((double)timestampNsec / 1000000000);
                }
            }
            /// <summary>
            /// Masks stateEventIndicator. For example, a value of 0x12 sets IsOverRange (bit 1) and
            /// IsLastBlock (bit 4).
            /// </summary>
            public bool IsLastBlock { get { return (stateEventIndicator & salSTATE_LAST_BLOCK) != 0; } }
            public bool IsOverRange { get { return (stateEventIndicator & salSTATE_OVER_RANGE) != 0; } }
            public bool IsMeasurementError { get { return (stateEventIndicator & salSTATE_BLOCK_MEASUREMENT_ERROR) != 0; } }
            public bool IsSetupNotUser { get { return (stateEventIndicator & salSTATE_SETUP_NOT_USER) != 0; } }
            public bool IsSampleLoss { get { return (stateEventIndicator & salSTATE_SAMPLE_LOSS) != 0; } }

            /// <summary>
            /// Note that center frequency is read from the salCHANGE_RF_REF_FREQ bit (bit 1).
            /// </summary>
            public bool CenterFrequencyChanged { get { return (changeIndicator & salCHANGE_RF_REF_FREQ) != 0; } }
            public bool BandwidthChanged { get { return (changeIndicator & salCHANGE_BANDWIDTH) != 0; } }
            public bool ScaleToVoltsChanged { get { return (changeIndicator & salCHANGE_SCALE_TO_VOLTS) != 0; } }
            public bool DataFullScaleChanged { get { return (changeIndicator & salCHANGE_DATA_FULL_SCALE) != 0; } }
            public bool AttenuationChanged { get { return (changeIndicator & salCHANGE_ATTENUATION) != 0; } }
            public bool AntennaChanged { get { return (changeIndicator & salCHANGE_ANTENNA) != 0; } }
            public bool SampleRateChanged { get { return (changeIndicator & salCHANGE_SAMPLE_RATE) != 0; } }
            public bool TemperatureChanged { get { return (changeIndicator & salCHANGE_TEMPERATURE) != 0; } }

            /// <summary>
            /// Complex16 gives 4 and Complex32 gives 8. Any other dataType gives 0, so a byte count
            /// computed from it would be zero. For example, 1000 Complex16 samples take 4000 bytes.
            /// </summary>
            public uint BytesPerSample
            {
                get
                {
                    switch (dataType)
                    {
                        case DataType.Complex16:
                            return sizeof(Int16) * 2;
                        case DataType.Complex32:
                            return sizeof(Int32) * 2;
                        default:
                            return 0;
                    }
                }
            }
        }


        /// <summary>
        /// Passed by pointer to salIqStart. The three reserved ints come before id and keep it at
        /// its native offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct IqArg
        {
            public int reserved1;
            public int reserved2;
            public int reserved3;
            public int id;
        };


        /// <summary>
        /// Passed by pointer to salIqSetParameters. The salIqGetData overload a caller uses must
        /// match the dataType that each returned header reports, or the wrapper throws.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct IqParameters
        {
            public UInt32 numSamples;             // number of samples to acquire
            public Double sampleRate;             // sampling rate in Hz
            public Double centerFrequency;        // tune frequency in Hz
            public Double attenuation;            // attenuation level in dB
            public UInt32 preamp;                 // preamp gain of 0 or >=1.  The value of 1 is the default gain.
            public UInt32 antenna;
            public IqMode iqMode;
            public DataType dataType;
            public double maxBufferSeconds;
        }


        /// <summary>
        /// Stored inline in SensorStatusStructure. Its two strings are fixed-width inline arrays
        /// sized by MAX_GEOGRAPHIC_DATUM and MAX_UNIT.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Location
        {
            public Double latitude;
            public Double longitude;
            public Double elevation;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AgSalLib.MAX_GEOGRAPHIC_DATUM)]
            public string geographicDatum;

            public Double x_offset;
            public Double y_offset;
            public Double z_offset;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AgSalLib.MAX_UNIT)]
            public string xyz_unit;

            public UInt32 latitudeType;
            public UInt32 longitudeType;

            public Double rotation;
        }


        /// <summary>
        /// Filled by salGetNextSensor. lastHeardFrom is taken as seconds since the Unix epoch by
        /// SensorStatus.LastHeardFrom, and the three Int16 alarm fields hold the bit sets tested
        /// there.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SensorStatusStructure
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_SENSOR_NAME)]
            public string name;

            public Int32 lastHeardFrom;

            public Location location;

            public Int16 currentMode;
            public Int16 timeSyncAlarms;
            public Int16 signalAnalyzerAlarms;
            public Int16 systemAlarms;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_SENSOR_HOSTNAME)]
            public string Hostname;
        };
        #endregion

        #region Classes
        /// <summary>
        /// Read-only view over one SensorStatusStructure. Its Category and Description attributes
        /// are the System.ComponentModel metadata that property-grid style editors use for grouping
        /// and captions.
        /// </summary>
        public class SensorStatus
        {
            SensorStatusStructure statusStruct;
            /// <summary>
            /// OR of five time-sync bits, 8 | 128 | 4 | 2 | 1 = 143, which fits in Int16.
            /// GpsMobileMode is not included.
            /// </summary>
            const Int16 timeSyncAlarmMask =
                (int)(AgSalLib.TimeSyncAlarmBits.GpsCommunicationDown |
                            AgSalLib.TimeSyncAlarmBits.GpsPositionQuestionable |
                            AgSalLib.TimeSyncAlarmBits.GpsTimeQuestionable |
                            AgSalLib.TimeSyncAlarmBits.TimeErrorLarge |
                            AgSalLib.TimeSyncAlarmBits.TimeNotSet);

            [CategoryAttribute("(Name)"), DescriptionAttribute("Sensor name")]
            public string Name { get { return statusStruct.name; } }

            [CategoryAttribute("Network Configuration"), DescriptionAttribute("Sensor name")]
            public string Hostname { get { return statusStruct.Hostname; } }

            [CategoryAttribute("Location"), DescriptionAttribute("Latitude")]
            public double Latitude { get { return statusStruct.location.latitude; } }

            [CategoryAttribute("Location"), DescriptionAttribute("Longitude")]
            public double Longitude { get { return statusStruct.location.longitude; } }

            [CategoryAttribute("Location"), DescriptionAttribute("GeographicDatum")]
            public string GeographicDatum { get { return statusStruct.location.geographicDatum; } }

            [CategoryAttribute("Location"), DescriptionAttribute("Elevation")]
            public double Elevation { get { return statusStruct.location.elevation; } }

            [CategoryAttribute("Location"), DescriptionAttribute("Xoffset")]
            public double Xoffset { get { return statusStruct.location.x_offset; } }

            [CategoryAttribute("Location"), DescriptionAttribute("Yoffset")]
            public double Yoffset { get { return statusStruct.location.y_offset; } }

            [CategoryAttribute("Location"), DescriptionAttribute("Zoffset")]
            public double Zoffset { get { return statusStruct.location.z_offset; } }

            [CategoryAttribute("Location"), DescriptionAttribute("Rotation")]
            public double Rotation { get { return statusStruct.location.rotation; } }

            [CategoryAttribute("Measurement"), DescriptionAttribute("Mode")]
            public MeasurementMode Mode { get { return (MeasurementMode)statusStruct.currentMode; } }

            [CategoryAttribute("Status"), DescriptionAttribute("")]
            public bool TimeNotSet { get { return ((statusStruct.timeSyncAlarms & (int)TimeSyncAlarmBits.TimeNotSet) != 0); } }

            [CategoryAttribute("Status"), DescriptionAttribute("")]
            public bool TimeErrorLarge { get { return ((statusStruct.timeSyncAlarms & (int)TimeSyncAlarmBits.TimeErrorLarge) != 0); } }

            [CategoryAttribute("Status"), DescriptionAttribute("")]
            public bool GpsTimeQuestionable { get { return ((statusStruct.timeSyncAlarms & (int)TimeSyncAlarmBits.GpsTimeQuestionable) != 0); } }

            [CategoryAttribute("Status"), DescriptionAttribute("")]
            public bool GpsCommunicationDown { get { return ((statusStruct.timeSyncAlarms & (int)TimeSyncAlarmBits.GpsCommunicationDown) != 0); } }

            [CategoryAttribute("Status"), DescriptionAttribute("")]
            public bool GpsPositionQuestionable { get { return ((statusStruct.timeSyncAlarms & (int)TimeSyncAlarmBits.GpsPositionQuestionable) != 0); } }

            [CategoryAttribute("Status"), DescriptionAttribute("")]
            public bool StatusNotRead { get { return ((statusStruct.signalAnalyzerAlarms & (int)StatusBits.StatusNotRead) != 0); } }

            [CategoryAttribute("Status"), DescriptionAttribute("")]
            public bool CommunicationDown { get { return ((statusStruct.signalAnalyzerAlarms & (int)StatusBits.CommunicationDown) != 0); } }

            [CategoryAttribute("Status"), DescriptionAttribute("")]
            public bool PowerQuestionable { get { return ((statusStruct.signalAnalyzerAlarms & (int)StatusBits.PowerQuestionable) != 0); } }

            [CategoryAttribute("Status"), DescriptionAttribute("")]
            public bool FrequencyQuestionable { get { return ((statusStruct.signalAnalyzerAlarms & (int)StatusBits.FrequencyQuestionable) != 0); } }

            [CategoryAttribute("Status"), DescriptionAttribute("")]
            public bool TemperatureQuestionable { get { return ((statusStruct.signalAnalyzerAlarms & (int)StatusBits.TemperatureQuestionable) != 0); } }

            [CategoryAttribute("Status"), DescriptionAttribute("")]
            public bool CalibrationQuestionable { get { return ((statusStruct.signalAnalyzerAlarms & (int)StatusBits.CalibrationQuestionable) != 0); } }

            /// <summary>
            /// Seconds since the Unix epoch, converted to the machine's local time.
            /// </summary>
            [CategoryAttribute("Status"), DescriptionAttribute("")]
            public DateTime LastHeardFrom { get { return new DateTime(1970, 1, 1).AddSeconds(statusStruct.lastHeardFrom).ToLocalTime(); } }
            /// <summary>
            /// Stores the struct as handed in; the properties above only read from it.
            /// </summary>
            public SensorStatus(SensorStatusStructure sss)
            {
                statusStruct = sss;
            }

            /// <summary>
            /// Returns Name, so lists and combo boxes show the sensor name.
            /// </summary>
            public override string ToString()
            {
                return Name;
            }
        }
        #endregion

        #region Delegates
        /// <summary>
        /// Native code calls this with cdecl. Any instance passed to salRegisterEventHandler must
        /// stay referenced by managed code while events can arrive.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SAL_EVENT_CALLBACK(
            ref Event e, 
            Int32 workspace);


        /// <summary>
        /// Cdecl callback given each IqDataHeader by reference. The delegate passed to
        /// salIqOpenDataStream must outlive the stream.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate Int32 SAL_IQ_DATA_CALLBACK(
            ref IqDataHeader dataHeader);
        #endregion
    }
}
