/*
 * Drives AgSalLib through sensor registries written into fresh temporary folders. It covers the
 * sensor list and its decoded status, connecting to and taking over sensors, services, attributes,
 * error codes and text, and IQ acquisition in block and stream mode. Most tests point the library
 * at their own folder through UseRegistry, connect to rooftop and open one stream at a time
 * through OpenStream, at 1 MHz around 100 MHz. The sample checks rely on rooftop's carrier turning
 * one eighth per sample. Any block that begins on a multiple of 8 samples therefore begins with
 * the same I/Q pair.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static AgSal.AgSalLib;

// The agSal.dll stand-in holds global state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AgSal.Tests
{
    public class AgSalLibTests
    {
        /// <summary>
        /// The application name that Connect registers with. Connecting under a different name is
        /// what makes a second connect report BUSY.
        /// </summary>
        const string App = "AgSalLibTests";
        // rooftop's carrier lies an eighth of the 1 MHz sample rate above 100 MHz, so its samples
        // turn by 45 degrees each.
        const string Sensors = "rooftop host1 47.5 -122.25 56 100125000 5 36\nharbor host2 10 20 3 433920000 0 0\n";

        /// <summary>
        /// Makes a new random folder on each call, so no earlier test's registry is seen. With null
        /// lines, no sensors.txt is written and the folder has no registry. The folder is returned
        /// so callers can read the file's write time.
        /// </summary>
        static string UseRegistry(string lines)
        {
            string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(directory);
            if (lines != null)
                File.WriteAllText(Path.Combine(directory, "sensors.txt"), lines);
            Ok(SetSMSAddress("localhost", 0, directory));
            return directory;
        }

        static void Ok(SalError err) => Assert.Equal(SalError.SAL_ERR_NONE, err);

        /// <summary>
        /// Reads the list until salGetNextSensor returns null, closes it, and checks that the count
        /// reported on open matches the entries walked.
        /// </summary>
        static List<SensorStatus> ListSensors()
        {
            int sensorList = 0, numSensors = 0;
            Assert.Equal(0, salOpenSensorList(ref sensorList, ref numSensors));
            var sensors = new List<SensorStatus>();
            for (SensorStatus s; (s = salGetNextSensor(sensorList)) != null;)
                sensors.Add(s);
            Assert.Equal(0, salCloseSensorList(sensorList));
            Assert.Equal(numSensors, sensors.Count);
            return sensors;
        }

        /// <summary>
        /// Always connects to rooftop and never takes it over from another holder.
        /// </summary>
        static uint Connect(string app = App)
        {
            uint sensor = 0;
            Ok(salConnectSensor(ref sensor, "rooftop", app, false));
            return sensor;
        }

        /// <summary>
        /// Setting parameters right after opening moves the stream from Init to Stopped, so callers
        /// only need Start.
        /// </summary>
        static uint OpenStream(uint sensor, IqMode mode, DataType dataType, uint numSamples,
            SAL_IQ_DATA_CALLBACK callback = null, DataProtocol protocol = DataProtocol.TCP, double maxBufferSeconds = 0)
        {
            uint stream = 0;
            Ok(salIqOpenDataStream(ref stream, sensor, protocol, callback, 0));
            var parameters = new IqParameters
            {
                numSamples = numSamples, sampleRate = 1e6, centerFrequency = 100e6,
                iqMode = mode, dataType = dataType, maxBufferSeconds = maxBufferSeconds,
            };
            Ok(salIqSetParameters(stream, ref parameters));
            return stream;
        }

        /// <summary>
        /// The id 7 given here comes back as userStreamId in every header, which the block test
        /// checks.
        /// </summary>
        static void Start(uint stream)
        {
            var arg = new IqArg { id = 7 };
            Ok(salIqStart(stream, ref arg));
        }

        static IqState State(uint stream)
        {
            IqState state = IqState.None;
            Ok(salIqGetState(stream, ref state));
            return state;
        }

        static IqDataHeader ReadShort(uint stream, out short[] samples)
        {
            var header = new IqDataHeader();
            samples = null;
            Ok(salIqGetData(stream, ref header, ref samples));
            return header;
        }

        /// <summary>
        /// Retries while salIqGetData reports no block, up to 500 tries 10 ms apart, which is about
        /// five seconds. Reading into int[] suits the Complex32 streams it is used on, because a
        /// Complex16 block refuses an int buffer.
        /// </summary>
        static IqDataHeader Poll(uint stream)
        {
            var header = new IqDataHeader();
            int[] samples = null;
            for (int tries = 0; salIqGetData(stream, ref header, ref samples) != SalError.SAL_ERR_NONE; tries++)
            {
                Assert.True(tries < 500, "no block arrived");
                Thread.Sleep(10);
            }
            return header;
        }

        [Fact]
        public void SetSMSAddress_PointsTheSensorListAtThatFoldersRegistry()
        {
            UseRegistry(Sensors);
            // Entries come back in the order of the file's lines.
            Assert.Equal(new[] { "rooftop", "harbor" }, ListSensors().Select(s => s.Name));
            UseRegistry("lone host3 0 0 0 1e9 0 0\n");
            Assert.Equal(new[] { "lone" }, ListSensors().Select(s => s.Name));

            // A folder without sensors.txt makes opening the list fail with SAL_ERR_NO_SMS.
            UseRegistry(null);
            int sensorList = 0, numSensors = 0;
            Assert.Equal((int)SalError.SAL_ERR_NO_SMS, salOpenSensorList(ref sensorList, ref numSensors));
        }

        [Fact]
        public void SensorList_GivesEachParsedLineWithItsDecodedStatus()
        {
            string directory = UseRegistry(Sensors);
            int sensorList = 0, numSensors = 0;
            Assert.Equal(0, salOpenSensorList(ref sensorList, ref numSensors));
            Assert.Equal(2, numSensors);

            SensorStatus rooftop = salGetNextSensor(sensorList);
            // WGS84 is not in the registry line, so the datum comes from the library.
            Assert.Equal(("rooftop", "host1", 47.5, -122.25, 56.0, "WGS84"),
                (rooftop.Name, rooftop.Hostname, rooftop.Latitude, rooftop.Longitude, rooftop.Elevation, rooftop.GeographicDatum));
            Assert.Equal(MeasurementMode.None, rooftop.Mode);
            // timeSyncAlarms 5 and signalAnalyzerAlarms 36 hold two bits each.
            Assert.Equal((true, false, true, false, false), (rooftop.TimeNotSet, rooftop.TimeErrorLarge,
                rooftop.GpsTimeQuestionable, rooftop.GpsCommunicationDown, rooftop.GpsPositionQuestionable));
            // 36 is 4 + 32, bits 2 and 5, which match the third and sixth flags in this tuple.
            // Likewise 5 is 1 + 4, which sets the first and third flags of the tuple above.
            Assert.Equal((false, false, true, false, false, true), (rooftop.StatusNotRead, rooftop.CommunicationDown,
                rooftop.PowerQuestionable, rooftop.FrequencyQuestionable, rooftop.TemperatureQuestionable, rooftop.CalibrationQuestionable));
            // LastHeardFrom is the registry file's write time, cut to whole seconds and given in
            // local time, so the expected value goes through the same rounding.
            long written = new DateTimeOffset(File.GetLastWriteTimeUtc(Path.Combine(directory, "sensors.txt"))).ToUnixTimeSeconds();
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(written).LocalDateTime, rooftop.LastHeardFrom);

            Assert.Equal("harbor", salGetNextSensor(sensorList).Name);
            var status = new SensorStatusStructure();
            // At the end of the list the struct overload reports SAL_ERR_NO_RESULT, while the
            // object overload gives null.
            Assert.Equal(SalError.SAL_ERR_NO_RESULT, salGetNextSensor(sensorList, ref status));
            Assert.Null(salGetNextSensor(sensorList));
            Assert.Equal(0, salCloseSensorList(sensorList));
        }

        [Fact]
        public void ConnectSensor_ChecksTheNameAndTakesTheSensorOverOnlyWhenAsked()
        {
            UseRegistry(Sensors);
            uint first = Connect(), other = 0;
            Ok(salValidSensorHandle(first));
            Assert.Equal(SalError.SAL_ERR_INVALID_SENSOR_NAME, salConnectSensor(ref other, "nowhere", App, false));
            // Another application cannot connect without asking for a takeover, and the first
            // handle stays valid after the refusal.
            Assert.Equal(SalError.SAL_ERR_BUSY, salConnectSensor(ref other, "rooftop", "OtherApp", false));
            Ok(salValidSensorHandle(first));

            // A takeover drops the earlier holder, whose handle then reports
            // SAL_ERR_SENSOR_NOT_CONNECTED.
            Ok(salConnectSensor(ref other, "rooftop", "OtherApp", true));
            Assert.Equal(SalError.SAL_ERR_SENSOR_NOT_CONNECTED, salValidSensorHandle(first));
            Ok(salValidSensorHandle(other));
            Ok(salDisconnectSensor(other));
            Assert.Equal(SalError.SAL_ERR_SENSOR_NOT_CONNECTED, salValidSensorHandle(other));
            // Disconnecting twice fails the second time instead of being ignored.
            Assert.Equal(SalError.SAL_ERR_SENSOR_NOT_CONNECTED, salDisconnectSensor(other));
        }

        [Fact]
        public void SetService_IqPutsTheSensorIntoWaveformMonitoring()
        {
            UseRegistry(Sensors);
            uint sensor = Connect();
            Ok(salSetService(sensor, Service.IQ));
            // Only the connected sensor changes mode. harbor stays None.
            Assert.Equal(new[] { MeasurementMode.WaveformMonitoring, MeasurementMode.None }, ListSensors().Select(s => s.Mode));
            // NumService lies past the last service, so it is refused as a parameter error.
            Assert.Equal(SalError.SAL_ERR_PARAM, salSetService(sensor, Service.NumService));
            Ok(salDisconnectSensor(sensor));
            // Disconnecting resets the sensor's mode to None.
            Assert.Equal(MeasurementMode.None, ListSensors()[0].Mode);
        }

        [Fact]
        public void SensorAttribute_ReadsDoublesAndRefusesOtherAttributes()
        {
            UseRegistry(Sensors);
            uint sensor = Connect();
            double min = 0, max = 0, rate = 0;
            Ok(salGetSensorAttribute(sensor, SensorAttribute.CENTER_FREQ_MIN, ref min));
            Ok(salGetSensorAttribute(sensor, SensorAttribute.CENTER_FREQ_MAX, ref max));
            Ok(salGetSensorAttribute(sensor, SensorAttribute.COMPLEX_SAMPLE_RATE_MAX, ref rate));
            Assert.True(min > 0 && min < 100e6 && max > 100e6 && rate > 1e6);

            // A 4-byte buffer cannot hold the 8-byte double, so the raw read reports
            // SAL_ERR_BUFFER_TOO_SMALL.
            Assert.Equal(SalError.SAL_ERR_BUFFER_TOO_SMALL, salGetSensorAttributeRaw(sensor, SensorAttribute.CENTER_FREQ_MIN, new byte[4], 4));
            Assert.Equal(SalError.SAL_ERR_NOT_IMPLEMENTED, salGetSensorAttributeRaw(sensor, SensorAttribute.MODEL_NUMBER, new byte[8], 8));
            // Where the raw form returns SAL_ERR_NOT_IMPLEMENTED, the typed double overload throws
            // instead.
            Assert.Throws<Exception>(() => salGetSensorAttribute(sensor, SensorAttribute.MODEL_NUMBER, ref min));
            Ok(salDisconnectSensor(sensor));
            double kept = 42;
            // A failed read leaves the ref value as it was, so 42 survives.
            Assert.Equal(SalError.SAL_ERR_SENSOR_NOT_CONNECTED, salGetSensorAttribute(sensor, SensorAttribute.CENTER_FREQ_MIN, ref kept));
            Assert.Equal(42, kept);
        }

        [Fact]
        public void Errors_AreKeptPerConnectionAndGivenAsText()
        {
            UseRegistry(Sensors);
            uint sensor = Connect();
            Ok(salGetErrno(sensor));
            Assert.Equal(SalError.SAL_ERR_PARAM, salSetService(sensor, Service.NumService));
            Ok(salSetService(sensor, Service.IQ));
            // salGetErrno gives the last failure on this connection, even after a later call has
            // succeeded.
            Assert.Equal(SalError.SAL_ERR_PARAM, salGetErrno(sensor));
            Ok(salDisconnectSensor(sensor));

            string busy = salGetErrorString(SalError.SAL_ERR_BUSY, Localization.English);
            Assert.NotEmpty(busy);
            Assert.NotEqual(busy, salGetErrorString(SalError.SAL_ERR_PARAM, Localization.English));
            // Code 1 has no message, so the text is empty.
            Assert.Equal("", salGetErrorString((SalError)1, Localization.English));
            // Reading starts at the given index and stops at the first zero byte, so the 68 after
            // it is dropped.
            Assert.Equal("BC", BytesToString(new byte[] { 65, 66, 67, 0, 68 }, 1));
        }

        [Fact]
        public void Version_IsGiven()
        {
            int version = 0;
            salGetVersion(ref version);
            Assert.NotEqual(0, version);
        }

        [Fact]
        public void BlockAcquisition_IsSplitIntoTransfersOfTheProtocolAndStopsAfterTheLast()
        {
            UseRegistry(Sensors);
            uint sensor = Connect();
            // UDP caps each transfer at MAX_SAMPLES_PER_TRANSFER_UDP samples, which splits the
            // 10000-sample block.
            uint stream = OpenStream(sensor, IqMode.Block, DataType.Complex16, 10000, protocol: DataProtocol.UDP);
            Start(stream);
            Assert.Equal(IqState.BlockTransfer, State(stream));

            var headers = new List<IqDataHeader>();
            for (int i = 0; i < 3; i++)
            {
                // 23170 is 32767·cos 45° rounded. The three pairs trace 0°, 45° and 90° at full
                // scale.
                headers.Add(ReadShort(stream, out short[] samples));
                // Each transfer starts at a multiple of 8 samples: one full turn of the carrier.
                Assert.Equal(new short[] { 32767, 0, 23170, 23170, 0, 32767 }, samples[..6]);
            }
            // 10000 − 2·4096 = 1808, so two full transfers and a remainder. 4096 is a multiple of
            // 8, which keeps every transfer starting in phase.
            Assert.Equal(new uint[] { 4096, 4096, 1808 }, headers.Select(h => h.numSamples));
            Assert.Equal(new[] { false, false, true }, headers.Select(h => h.IsLastBlock));
            Assert.Equal(headers[0].sequenceNumber + 2, headers[2].sequenceNumber);
            // 4 bytes per sample are the two 16-bit values of a Complex16 pair. The stream
            // identifier equals the handle from salIqOpenDataStream.
            Assert.All(headers, h => Assert.Equal((7u, stream, 4u), (h.userStreamId, h.streamIdentifier, h.BytesPerSample)));
            // The whole-second difference plus the fractional parts gives the gap between the
            // first two transfers: 4096 samples at 1 MHz is 0.004096 s.
            double seconds = (headers[1].TimeUtc - headers[0].TimeUtc).TotalSeconds
                + headers[1].TimeFractionalSeconds - headers[0].TimeFractionalSeconds;
            Assert.Equal(0.004096, seconds, 6);
            // Block timestamps follow the wall clock, not a fixed epoch.
            Assert.True(Math.Abs((headers[0].TimeUtc - DateTime.UtcNow).TotalMinutes) < 1);

            // Once the last transfer is read, the block acquisition stops by itself, and a further
            // read finds nothing.
            Assert.Equal(IqState.Stopped, State(stream));
            var header = new IqDataHeader();
            short[] none = null;
            Assert.Equal(SalError.SAL_ERR_NO_DATA_AVAILABLE, salIqGetData(stream, ref header, ref none));
            Ok(salIqCloseDataStream(stream));
            Ok(salDisconnectSensor(sensor));
        }

        [Fact]
        public void StreamAcquisition_HandsEachBlockToTheDataCallbackUntilStopped()
        {
            UseRegistry(Sensors);
            uint sensor = Connect(), stream = 0;
            var blocks = new ConcurrentQueue<(IqDataHeader header, int i, int q)>();
            // The callback fetches the block itself. It reads the stream variable when called,
            // which is after OpenStream has assigned it.
            SAL_IQ_DATA_CALLBACK callback = (ref IqDataHeader _) =>
            {
                var header = new IqDataHeader();
                int[] samples = null;
                if (salIqGetData(stream, ref header, ref samples) == SalError.SAL_ERR_NONE)
                    blocks.Enqueue((header, samples[0], samples[1]));
                return 0;
            };
            stream = OpenStream(sensor, IqMode.Stream, DataType.Complex32, 1000, callback);
            Start(stream);
            Assert.Equal(IqState.Streaming, State(stream));
            for (int tries = 0; blocks.Count < 3; tries++)
            {
                Assert.True(tries < 500, "no blocks arrived");
                Thread.Sleep(10);
            }
            Ok(salIqStop(stream));
            Assert.Equal(IqState.Stopped, State(stream));
            // Keeps the delegate reachable until the stream is stopped, since the library keeps
            // calling it up to then.
            GC.KeepAlive(callback);

            // More than three blocks may have arrived before the stop, so only the first three are
            // checked.
            var first = blocks.Take(3).ToArray();
            // The first block of a stream flags the center frequency and sample rate as changed.
            // The blocks after it flag nothing.
            Assert.True(first[0].header.CenterFrequencyChanged && first[0].header.SampleRateChanged);
            Assert.Equal(0u, first[1].header.changeIndicator);
            Assert.Equal(first[0].header.sequenceNumber + 1, first[1].header.sequenceNumber);
            // Blocks of 1000 samples start on a multiple of 8 samples.
            Assert.All(first, b => Assert.Equal((1000u, int.MaxValue, 0), (b.header.numSamples, b.i, b.q)));
            Ok(salDisconnectSensor(sensor));
        }

        [Fact]
        public void GetData_ReadsTheBlockOnlyIntoABufferOfItsTypeAndSize()
        {
            UseRegistry(Sensors);
            uint sensor = Connect();
            uint stream = OpenStream(sensor, IqMode.Block, DataType.Complex16, 16);
            Start(stream);
            var header = new IqDataHeader();
            // A 16-sample Complex16 block does not fit the size of 63 given here, and the block
            // stays queued for the next read.
            Assert.Equal(SalError.SAL_ERR_BUFFER_TOO_SMALL, GetDataInt(stream, ref header, new int[16], 63));
            ReadShort(stream, out short[] samples);
            Assert.Equal(new short[] { 32767, 0, 23170, 23170 }, samples[..4]);

            // A second Start yields another block. Reading that Complex16 block into int[] throws
            // rather than returning an error code.
            Start(stream);
            int[] ints = null;
            Assert.Throws<Exception>(() => salIqGetData(stream, ref header, ref ints));
            Ok(salDisconnectSensor(sensor));
        }

        [Fact]
        public void Adjust_RetunesTheRunningStreamAndFlagsWhatChanged()
        {
            UseRegistry(Sensors);
            uint sensor = Connect();
            uint stream = OpenStream(sensor, IqMode.Stream, DataType.Complex32, 1000);
            Start(stream);
            Poll(stream); // the first block, which flags every setting
            // 1 Hz lies outside the tuning range, so it is refused and the stream keeps running.
            Assert.Equal(SalError.SAL_ERR_PARAM, salIqAdjustCenterFrequency(stream, 1));
            Ok(salIqAdjustCenterFrequency(stream, 100.25e6));
            Ok(salIqAdjustAttenuation(stream, 20));
            Ok(salIqAdjustAntenna(stream, 2));
            // A block may be made between two adjust calls: gather the flags up to the last change.
            uint changes = 0;
            IqDataHeader header;
            do
                changes |= (header = Poll(stream)).changeIndicator;
            while (header.antenna != 2);
            Assert.True(header.AntennaChanged);
            // A center-frequency change shows up as the RF reference-frequency flag. Each adjust
            // sets its own flag and nothing else.
            Assert.Equal((uint)(IqDataHeader.salCHANGE_RF_REF_FREQ | IqDataHeader.salCHANGE_ATTENUATION | IqDataHeader.salCHANGE_ANTENNA), changes);
            Assert.Equal((100.25e6, 20.0), (header.centerFrequency, header.attenuation));
            // Once no more adjustments come, the next block carries no change flags.
            Assert.Equal(0u, Poll(stream).changeIndicator);
            double centerFrequency = 0;
            Ok(salIqGetAttribute(stream, IqAttribute.CENTER_FREQUENCY, ref centerFrequency));
            Assert.Equal(100.25e6, centerFrequency);
            Ok(salDisconnectSensor(sensor));
        }

        [Fact]
        public void FlushBuffer_EmptiesTheQueue()
        {
            UseRegistry(Sensors);
            uint sensor = Connect();
            uint stream = OpenStream(sensor, IqMode.Block, DataType.Complex16, 5000, protocol: DataProtocol.UDP);
            Start(stream);
            double delay = 0;
            Ok(salIqGetAttribute(stream, IqAttribute.DELAY_SECONDS, ref delay));
            // The 5000 samples queued at 1 MHz hold 0.005 s of data. Flushing drops them, so the
            // delay falls to 0.
            Assert.Equal(0.005, delay, 9);
            Ok(salIqSendCommand(stream, IqCommand.FlushBuffer));
            Ok(salIqGetAttribute(stream, IqAttribute.DELAY_SECONDS, ref delay));
            Assert.Equal(0, delay);
            var header = new IqDataHeader();
            short[] samples = null;
            Assert.Equal(SalError.SAL_ERR_NO_DATA_AVAILABLE, salIqGetData(stream, ref header, ref samples));
            Ok(salDisconnectSensor(sensor));
        }

        [Fact]
        public void StreamAttributes_GiveTheSettingsAndState()
        {
            UseRegistry(Sensors);
            uint sensor = Connect(), stream = 0;
            Ok(salIqOpenDataStream(ref stream, sensor, DataProtocol.UDP, null, 0));
            // A stream opened without parameters sits in Init.
            Assert.Equal(IqState.Init, State(stream));
            int transfer = 0;
            Ok(salIqGetAttribute(stream, IqAttribute.XFER_SAMPLES_MAX, ref transfer));
            // The transfer cap follows the protocol chosen at open, here UDP.
            Assert.Equal(MAX_SAMPLES_PER_TRANSFER_UDP, transfer);
            Ok(salIqCloseDataStream(stream));

            stream = OpenStream(sensor, IqMode.Block, DataType.Complex16, 300);
            Assert.Equal(IqState.Stopped, State(stream));
            int numSamples = 0;
            double sampleRate = 0;
            Ok(salIqGetAttribute(stream, IqAttribute.NUM_SAMPLES, ref numSamples));
            Ok(salIqGetAttribute(stream, IqAttribute.SAMPLE_RATE, ref sampleRate));
            Assert.Equal((300, 1e6), (numSamples, sampleRate));
            Assert.Equal(SalError.SAL_ERR_PARAM, salIqGetAttribute(stream, IqAttribute.NUM_ATTRIBUTES, ref numSamples));

            Ok(salIqCloseDataStream(stream));
            IqState state = IqState.Streaming;
            // After close, the handle is refused and the state value passed in is left untouched.
            Assert.Equal(SalError.SAL_ERR_DATA_CHANNEL_NOT_OPEN, salIqGetState(stream, ref state));
            Assert.Equal(IqState.Streaming, state);
            Ok(salDisconnectSensor(sensor));
        }

        [Fact]
        public void Streams_RefuseCallsOutOfOrderOrOutOfRange()
        {
            UseRegistry(Sensors);
            uint sensor = Connect(), stream = 0, second = 0;
            // NumProtocol lies past the last protocol, so it is a parameter error.
            Assert.Equal(SalError.SAL_ERR_PARAM, salIqOpenDataStream(ref stream, sensor, DataProtocol.NumProtocol, null, 0));
            Ok(salIqOpenDataStream(ref stream, sensor, DataProtocol.TCP, null, 0));
            // A sensor allows one open stream, so a second open reports SAL_ERR_DATA_CHANNEL_OPEN.
            Assert.Equal(SalError.SAL_ERR_DATA_CHANNEL_OPEN, salIqOpenDataStream(ref second, sensor, DataProtocol.TCP, null, 0));
            var arg = new IqArg();
            // Start is refused until parameters have been set.
            Assert.Equal(SalError.SAL_ERR_INVALID_REQUEST, salIqStart(stream, ref arg));

            var valid = new IqParameters { numSamples = 100, sampleRate = 1e6, centerFrequency = 100e6 };
            // The with-copies change one field each: zero samples, and a 1 GHz sample rate above
            // the sensor's maximum. Both are refused.
            foreach (var wrong in new[] { valid with { numSamples = 0 }, valid with { sampleRate = 1e9 } })
            {
                var parameters = wrong;
                Assert.Equal(SalError.SAL_ERR_PARAM, salIqSetParameters(stream, ref parameters));
            }
            Ok(salIqSetParameters(stream, ref valid));
            Ok(salIqStart(stream, ref arg));
            // Parameters cannot be changed while an acquisition is running.
            Assert.Equal(SalError.SAL_ERR_MEAS_IN_PROGRESS, salIqSetParameters(stream, ref valid));

            Ok(salDisconnectSensor(sensor));
            // Disconnecting the sensor also closes its stream, so a later stop finds no channel.
            Assert.Equal(SalError.SAL_ERR_DATA_CHANNEL_NOT_OPEN, salIqStop(stream));
        }

        [Fact]
        public void StreamAcquisition_FlagsSampleLossWhenTheBufferOverflows()
        {
            UseRegistry(Sensors);
            uint sensor = Connect();
            // 0.002 s at 1 MHz is 2000 samples, which is room for two 1000-sample blocks.
            uint stream = OpenStream(sensor, IqMode.Stream, DataType.Complex32, 1000, maxBufferSeconds: 0.002);
            Start(stream);
            // The buffer holds two blocks: by the fifth, some were dropped.
            for (int sequence = 0; sequence < 5; Thread.Sleep(10))
                Ok(salIqGetAttribute(stream, IqAttribute.LAST_SEQUENCE_NUMBER, ref sequence));
            Ok(salIqStop(stream));
            // The first block read after the overflow carries the sample-loss flag. The block
            // after it does not.
            Assert.True(Poll(stream).IsSampleLoss);
            Assert.False(Poll(stream).IsSampleLoss);
            Ok(salDisconnectSensor(sensor));
        }

        [Fact]
        public void EventHandler_HearsTheStartAndEndOfAnAcquisition()
        {
            UseRegistry(Sensors);
            uint sensor = Connect();
            var events = new List<(uint type, string name, int workspace)>();
            SAL_EVENT_CALLBACK handler = (ref Event e, int workspace) => events.Add((e.type, e.name, workspace));
            // The workspace value 5 is handed back to the handler on each event.
            Ok(salRegisterEventHandler(sensor, handler, 5));
            uint stream = OpenStream(sensor, IqMode.Block, DataType.Complex16, 100);
            Start(stream);
            // Start raises one event before it returns. Reading the block raises the second.
            Assert.Single(events);
            ReadShort(stream, out _);
            Assert.Equal(2, events.Count);
            Assert.NotEqual(events[0].type, events[1].type);
            Assert.All(events, e => Assert.Equal(("rooftop", 5), (e.name, e.workspace)));

            // A null handler unregisters, so later acquisitions add no events.
            Ok(salRegisterEventHandler(sensor, null, 0));
            Start(stream);
            ReadShort(stream, out _);
            Assert.Equal(2, events.Count);
            GC.KeepAlive(handler);
            Ok(salDisconnectSensor(sensor));
        }
    }
}
