/*
 * Drives one pair of wrappers through every operation the library offers against a
 * SimulatedDevice, and prints each outcome to the console. Two characteristics are registered on
 * the device and a connection is opened. Two Service objects then wrap the same base
 * characteristics: one lists CCCD descriptors and one does not. The steps run in a fixed order:
 * reads and writes, notification, indication, descriptors, properties, a refused write,
 * disconnect, reconnect with FixupConnection, and finally Dispose. Each step relies on the state
 * the earlier ones leave behind.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using CyveZo.Nibelung.Core;
using CyveZo.Nibelung.Core.Domain;
using CyveZo.Nibelung.GATT;
using CyveZo.Nibelung.Simulation;

using Nibelung.CPD.Device;
using Nibelung.CPD.GATT;
using Nibelung.Domain;

using NLog;

using IBaseCharacteristic = CyveZo.Nibelung.Communication.Base.GATT.ICharacteristic;

namespace Nibelung.CPD.Example
{
    /// <summary>
    /// Runs every job of the library over the in-memory stand-in device from stubs/.
    /// </summary>
    internal static class Program
    {
        private static readonly Uuid TemperatureUuid     = new Uuid(0x2A6E);
        private static readonly Uuid AlertUuid           = new Uuid(0x2A06);
        private static readonly Uuid UserDescriptionUuid = new Uuid(0x2901);

        private static async Task Main()
        {
            // Only Warn and above reaches the console. The error the library logs when the
            // indicate-only write below fails therefore shows up among the program's own lines,
            // prefixed with NLog.
            LogManager.Setup().LoadConfiguration(b => b.ForLogger().FilterMinLevel(LogLevel.Warn)
                                                       .WriteToConsole("  NLog ${level} ${logger:shortName=true}: ${message}"));

            var device = new SimulatedDevice();
            // The sensor gets a zeroed CCCD and a user description descriptor, and properties that
            // allow every read, write and notify call made below.
            device.AddCharacteristic(TemperatureUuid,
                                     CharProperties.Read | CharProperties.Write | CharProperties.WriteWithoutResponse | CharProperties.Notify,
                                     new byte[] { 0x10, 0x09 },
                                     (GattConsts.Uuids.CccdUuid, new byte[] { 0x00, 0x00 }),
                                     (UserDescriptionUuid, Encoding.UTF8.GetBytes("Temperature")));
            // Indicate is the only property. That makes the plain write further down fail, and it
            // gives the indication step a target.
            device.AddCharacteristic(AlertUuid, CharProperties.Indicate, new byte[] { 0x00 },
                                     (GattConsts.Uuids.CccdUuid, new byte[] { 0x00, 0x00 }));

            var connection  = device.Connect();
            // The false flag leaves CCCDs out of the descriptor list, so this wrapper's
            // Descriptors holds only the user description.
            var service     = new Service(connection.Characteristics, new ConnectionStatus(connection), false);
            // This service wraps the same base characteristics but lists CCCDs. The CCCD used to
            // watch the subscription state must come from here.
            var withCccds   = new Service(connection.Characteristics, new ConnectionStatus(connection), true);
            // Indexes follow the order in which the characteristics were added to the device.
            var temperature = service.Characteristics[0];
            var alert       = service.Characteristics[1];
            var cccd        = withCccds.Characteristics[0].Descriptors.Single(d => d.Uuid == GattConsts.Uuids.CccdUuid);

            Console.WriteLine($"Read: {Hex(temperature.ReadValue())}, async: {Hex(await temperature.ReadValueAsync())}");

            temperature.WriteValue(new byte[] { 0x20, 0x09 });
            Console.Write($"Written: {Hex(temperature.ReadValue())}");
            await temperature.WriteValueWithoutResponseAsync(new GattValue(new byte[] { 0x30, 0x09 }));
            Console.Write($", without response: {Hex(temperature.ReadValue())}");
            // Twenty bytes, 1 to 20, are written as one long value and replace the two-byte value,
            // so the read prints 01-02-...-14.
            await temperature.WriteLongValueAsync(Enumerable.Range(1, 20).Select(i => (byte)i).ToArray());
            Console.WriteLine($", long: {Hex(temperature.ReadValue())}");

            // The callback reads the CCCD while the subscription is active, so it prints 01-00,
            // the notify bit set by EnableNotification.
            temperature.EnableNotification(e => Console.WriteLine($"Notification from {e.Characteristic.Uuid}: {Hex(e.Value)}, CCCD {Hex(cccd.ReadValue())}"));
            device.Notify(TemperatureUuid, new byte[] { 0x40, 0x09 });
            temperature.DisableNotification();
            // Notify returns whether the device delivered the value. After DisableNotification it
            // is False, and the CCCD is back to 00-00.
            Console.WriteLine($"After DisableNotification: delivered {device.Notify(TemperatureUuid, new byte[] { 0x50, 0x09 })}, CCCD {Hex(cccd.ReadValue())}");
            // This subscribes without writing the CCCD. The next notification still arrives while
            // the CCCD prints 00-00.
            await temperature.EnableNotificationWithoutCCCDAsync(e => Console.WriteLine($"Without CCCD: {Hex(e.Value)}, CCCD {Hex(cccd.ReadValue())}"));
            device.Notify(TemperatureUuid, new byte[] { 0x60, 0x09 });

            await alert.EnableIndicationAsync(e =>
            {
                Console.WriteLine($"Indication from {e.Characteristic.Uuid}: {Hex(e.Value)}");
                // Acknowledging is the callback's job; the device counts each acknowledgement in
                // AcknowledgedIndications.
                e.SignalIndicationAck();
            });
            device.Indicate(AlertUuid, new byte[] { 0x02 });
            await alert.DisableIndicationAsync();
            Console.WriteLine($"Acknowledged on the device: {device.AcknowledgedIndications}; after DisableIndication delivered {device.Indicate(AlertUuid, new byte[] { 0x03 })}");

            // Descriptors is built once and cached, so two reads return the same list and the last
            // value printed is True.
            Console.WriteLine($"Descriptors: {Names(temperature)}; with enableAllDescriptors: {Names(withCccds.Characteristics[0])}; cached: {ReferenceEquals(temperature.Descriptors, temperature.Descriptors)}");

            var description = temperature.Descriptors.Single(d => d.Uuid == UserDescriptionUuid);
            Console.Write($"Descriptor read: \"{Encoding.UTF8.GetString(description.ReadValue().Data)}\"");
            description.WriteValue(new GattValue(Encoding.UTF8.GetBytes("Room temperature")));
            // UserDescription reflects the value just written through the descriptor.
            Console.Write($", written: \"{temperature.UserDescription}\"");
            description.WriteValueWithoutResponse(Encoding.UTF8.GetBytes("Room"));
            Console.WriteLine($", without response: \"{Encoding.UTF8.GetString((await description.ReadValueAsync()).Data)}\"");

            // The cast exposes the handles and GetByType, which returns the base characteristic
            // the wrapper holds.
            var temperatureEx = (ICharacteristicEx)temperature;
            Console.WriteLine($"Characteristic {temperature}: \"{temperature.UserDescription}\", {temperature.Properties}; read {temperature.CanRead}, " +
                              $"write {temperature.CanWrite}, without response {temperature.CanWriteWithoutResponse}, any {temperature.CanWriteAny}, " +
                              $"notify {temperature.CanNotify}, indicate {temperature.CanIndicate}; handle {temperatureEx.Handle.Value}, " +
                              $"value handle {temperatureEx.ValueHandle.Value}; base object found: {temperatureEx.GetByType<IBaseCharacteristic>() != null}");

            try
            {
                // The alert does not allow plain writes. The library logs the failure and rethrows
                // the same exception.
                alert.WriteValue(new byte[] { 0x01 });
            }
            catch (InvalidOperationException e)
            {
                Console.WriteLine($"Write to an indicate-only characteristic, rethrown: {e.Message}");
            }

            // Equality compares the wrapped base object, not the wrapper, so wrappers from the two
            // services are equal.
            Console.WriteLine($"Equal over the same base object: {temperature.Equals(withCccds.Characteristics[0])}");

            // From here on every call on the wrappers is refused with InvalidOperationException
            // until FixupConnection runs.
            connection.Disconnect();
            try
            {
                temperature.ReadValue();
            }
            catch (InvalidOperationException e)
            {
                Console.WriteLine($"Read after the link dropped, refused: {e.Message}");
            }

            connection = device.Connect();
            // Only service is repointed. Its wrappers, and the descriptors they have already
            // built, now use the new connection's base objects. That is why description can be
            // read again without fetching it anew.
            service.FixupConnection(new ConnectionStatus(connection), connection);
            Console.WriteLine($"After reconnect and FixupConnection: {Hex(temperature.ReadValue())}, description \"{Encoding.UTF8.GetString(description.ReadValue().Data)}\", " +
                              $"new base object: {temperatureEx.GetByType<IBaseCharacteristic>() == connection.Characteristics[0]}, " +
                              $"equal to the old wrapper: {temperature.Equals(withCccds.Characteristics[0])}");

            // Dispose reaches the base characteristic, so any later call throws
            // ObjectDisposedException, even through another wrapper of the same base object.
            temperature.Dispose();
            try
            {
                temperature.ReadValue();
            }
            catch (ObjectDisposedException e)
            {
                Console.WriteLine($"Read after Dispose: {e.GetType().Name}");
            }
        }

        private static string Hex(GattValue value) => Hex(value.Data);

        /// <summary>
        /// BitConverter.ToString gives uppercase hex pairs joined by hyphens, for example 10-09 for
        /// the bytes 0x10 and 0x09.
        /// </summary>
        private static string Hex(byte[] value) => BitConverter.ToString(value);

        /// <summary>
        /// Takes characters 4 to 7 of each descriptor's UUID text, giving one short four-character
        /// tag per descriptor.
        /// </summary>
        private static string Names(ICharacteristic characteristic) => string.Join(" ", characteristic.Descriptors.Select(d => d.Uuid.ToString()[4..8]));
    }
}
