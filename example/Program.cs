/*
 * Walks the sensor list in the registry folder given as the first argument, or the current folder,
 * and prints each sensor's name, host, position, mode and the alarm flags that are set. It then
 * connects to the first sensor listed, reads its center-frequency range and top sample rate, and
 * takes one block of 1024 Complex16 samples at 100 MHz and 1 MHz. The setup and data calls go
 * through Check, which ends the program on the first error. The list, stream and sensor are closed
 * without it.
 */
using System;
using System.Linq;
using AgSal;

// Lists the sensors that the sensor-management server knows, connects to the first, prints its
// capabilities and one block of IQ samples from it, and disconnects.
// Usage: dotnet run --project example -- <registry folder>
string directory = args.Length > 0 ? args[0] : ".";
Check(AgSalLib.SetSMSAddress("localhost", 0, directory), "salSetSMSAddress");

int sensorList = 0, numSensors = 0;
// salOpenSensorList returns a plain int, so it is cast to SalError before Check sees it.
Check((AgSalLib.SalError)AgSalLib.salOpenSensorList(ref sensorList, ref numSensors), "salOpenSensorList");
Console.WriteLine($"{numSensors} sensor(s):");
string first = null;
AgSalLib.SensorStatus status;
// salGetNextSensor returns null once every entry has been handed out, which ends the loop.
while ((status = AgSalLib.salGetNextSensor(sensorList)) != null)
{
    // Any bool property of SensorStatus that is true counts as a raised alarm, and it is listed by
    // its property name.
    var alarms = typeof(AgSalLib.SensorStatus).GetProperties()
        .Where(p => p.PropertyType == typeof(bool) && (bool)p.GetValue(status))
        .Select(p => p.Name);
    Console.WriteLine($"  {status.Name} at {status.Hostname}: {status.Latitude}, {status.Longitude}, " +
        $"{status.Elevation} m ({status.GeographicDatum}), mode {status.Mode}, " +
        $"alarms [{string.Join(", ", alarms)}], last heard from {status.LastHeardFrom}");
    // Only the first sensor's name is kept. Later entries leave it unchanged.
    first ??= status.Name;
}
AgSalLib.salCloseSensorList(sensorList);
// With an empty list there is nothing to connect to, so the program stops after printing the
// count.
if (first == null)
    return;

uint sensor = 0;
// Passing false asks not to take the sensor over from another application that holds it.
Check(AgSalLib.salConnectSensor(ref sensor, first, "AgSalExample", false), "salConnectSensor");
double centerMin = 0, centerMax = 0, sampleRateMax = 0;
Check(AgSalLib.salGetSensorAttribute(sensor, AgSalLib.SensorAttribute.CENTER_FREQ_MIN, ref centerMin), "salGetSensorAttribute");
Check(AgSalLib.salGetSensorAttribute(sensor, AgSalLib.SensorAttribute.CENTER_FREQ_MAX, ref centerMax), "salGetSensorAttribute");
Check(AgSalLib.salGetSensorAttribute(sensor, AgSalLib.SensorAttribute.COMPLEX_SAMPLE_RATE_MAX, ref sampleRateMax), "salGetSensorAttribute");
Console.WriteLine($"Connected to {first}: center frequency {centerMin} to {centerMax} Hz, sample rate up to {sampleRateMax} Hz");

// One block-mode acquisition of 16-bit samples, read through the short form of salIqGetData.
uint stream = 0;
Check(AgSalLib.salSetService(sensor, AgSalLib.Service.IQ), "salSetService");
// A null callback means blocks are fetched by calling salIqGetData rather than being announced.
Check(AgSalLib.salIqOpenDataStream(ref stream, sensor, AgSalLib.DataProtocol.TCP, null, 0), "salIqOpenDataStream");
var parameters = new AgSalLib.IqParameters
{
    numSamples = 1024,
    sampleRate = 1e6,
    centerFrequency = 100e6,
    iqMode = AgSalLib.IqMode.Block,
    dataType = AgSalLib.DataType.Complex16,
};
Check(AgSalLib.salIqSetParameters(stream, ref parameters), "salIqSetParameters");
var arg = new AgSalLib.IqArg { id = 1 };
Check(AgSalLib.salIqStart(stream, ref arg), "salIqStart");
var header = new AgSalLib.IqDataHeader();
short[] samples = null;
Check(AgSalLib.salIqGetData(stream, ref header, ref samples), "salIqGetData");
Console.WriteLine($"Block at {header.TimeUtc:u} + {header.TimeFractionalSeconds:F6} s: center frequency " +
    $"{header.centerFrequency} Hz, sample rate {header.sampleRate} Hz, {header.numSamples} samples");
for (int i = 0; i < Math.Min(8, (int)header.numSamples); i++)
    Console.WriteLine($"  I {samples[2 * i],6}  Q {samples[2 * i + 1],6}");
// The stream is closed before the sensor it belongs to is disconnected.
AgSalLib.salIqCloseDataStream(stream);
AgSalLib.salDisconnectSensor(sensor);

// Any result other than SAL_ERR_NONE prints the call's name and the English error text, then exits
// with status 1.
static void Check(AgSalLib.SalError err, string call)
{
    if (err == AgSalLib.SalError.SAL_ERR_NONE)
        return;
    Console.WriteLine($"{call}: {AgSalLib.salGetErrorString(err, AgSalLib.Localization.English)}");
    Environment.Exit(1);
}
