/*
 * Checks the wrappers that Service builds over the base characteristics of a SimulatedDevice
 * connection, one behaviour per test. Each test creates a fresh Rig, so device values, CCCDs and
 * the link start from the same state and no test sees another's writes. Outcomes are read back
 * through the device or the base objects, such as the raw CCCD bytes or the object GetByType
 * returns. The logging test resets the global NLog configuration in finally, so the rest of the
 * run logs as before.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using CyveZo.Nibelung.Communication.Base.GATT;
using CyveZo.Nibelung.Core;
using CyveZo.Nibelung.Core.Domain;
using CyveZo.Nibelung.GATT;
using CyveZo.Nibelung.Simulation;

using Nibelung.CPD.Device;
using Nibelung.CPD.GATT;
using Nibelung.Domain;

using NLog;
using NLog.Targets;

using Xunit;

using IBaseCharacteristic = CyveZo.Nibelung.Communication.Base.GATT.ICharacteristic;
using IBaseDescriptor = CyveZo.Nibelung.Communication.Base.GATT.IDescriptor;
using ICharacteristic = Nibelung.CPD.GATT.ICharacteristic;

// The logging test swaps the global NLog configuration.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nibelung.CPD.Tests
{
    public class CharacteristicTests
    {
        [Fact]
        public async Task Read_ReturnsTheDeviceValue()
        {
            var sensor = new Rig().Sensor;

            // Sync and async reads both return the value the device was created with.
            Assert.Equal(new byte[] { 0x10, 0x09 }, sensor.ReadValue().Data);
            Assert.Equal(new byte[] { 0x10, 0x09 }, (await sensor.ReadValueAsync()).Data);
        }

        [Fact]
        public async Task Write_EachKindReachesTheDevice()
        {
            var sensor = new Rig().Sensor;

            sensor.WriteValue(new GattValue(new byte[] { 1 }));
            Assert.Equal(new byte[] { 1 }, sensor.ReadValue().Data);
            await sensor.WriteValueAsync(new byte[] { 2 });
            Assert.Equal(new byte[] { 2 }, sensor.ReadValue().Data);
            await sensor.WriteValueWithoutResponseAsync(new byte[] { 3 });
            Assert.Equal(new byte[] { 3 }, sensor.ReadValue().Data);
            // The 40-byte long write is stored whole, so the next read returns all 40 bytes.
            await sensor.WriteLongValueAsync(new GattValue(Enumerable.Range(0, 40).Select(i => (byte)i).ToArray()));
            Assert.Equal(40, sensor.ReadValue().Data.Length);
        }

        [Fact]
        public void Notification_ReachesTheCallbackWithTheWrapperAsSender()
        {
            var rig = new Rig();
            NotificationEventArgs received = null;

            rig.Sensor.EnableNotification(e => received = e);
            // EnableNotification writes 01-00 to the CCCD: the notify bit, in the little-endian
            // order the Bluetooth CCCD value uses.
            Assert.Equal(new byte[] { 1, 0 }, rig.Cccd(rig.Sensor));
            // Notify reports True here because a subscriber received the value.
            Assert.True(rig.Device.Notify(Rig.SensorUuid, new byte[] { 7 }));
            // The event names the wrapper, not the base characteristic, as its sender.
            Assert.Same(rig.Sensor, received.Characteristic);
            Assert.Equal(new byte[] { 7 }, received.Value);

            rig.Sensor.DisableNotification();
            // Once disabled, the device finds no subscriber and the CCCD is cleared to zero.
            Assert.False(rig.Device.Notify(Rig.SensorUuid, new byte[] { 8 }));
            Assert.Equal(new byte[] { 0, 0 }, rig.Cccd(rig.Sensor));

            rig.Sensor.EnableNotificationWithoutCCCD(e => received = e);
            // Without the CCCD the descriptor stays zero, yet the next notification is still
            // delivered.
            Assert.Equal(new byte[] { 0, 0 }, rig.Cccd(rig.Sensor));
            Assert.True(rig.Device.Notify(Rig.SensorUuid, new byte[] { 9 }));
        }

        [Fact]
        public async Task Indication_IsReceivedAndAcknowledged()
        {
            var rig = new Rig();
            IndicationEventArgs received = null;

            await rig.Alert.EnableIndicationAsync(e => { received = e; e.SignalIndicationAck(); });
            // Enabling indication writes 02-00, the indicate bit.
            Assert.Equal(new byte[] { 2, 0 }, rig.Cccd(rig.Alert));
            Assert.True(rig.Device.Indicate(Rig.AlertUuid, new byte[] { 5 }));
            Assert.Same(rig.Alert, received.Characteristic);
            // The count rises only because the callback called SignalIndicationAck.
            Assert.Equal(1, rig.Device.AcknowledgedIndications);

            await rig.Alert.DisableIndicationAsync();
            Assert.False(rig.Device.Indicate(Rig.AlertUuid, new byte[] { 6 }));
        }

        [Fact]
        public void Descriptors_AreCachedAndHoldCccdsOnlyWhenAllAreEnabled()
        {
            // Without enableAllDescriptors the CCCD is hidden, leaving only the user description.
            var rig = new Rig(false);
            var descriptors = rig.Sensor.Descriptors;

            Assert.Equal(new[] { Rig.UserDescriptionUuid }, descriptors.Select(d => d.Uuid));
            Assert.Same(rig.Sensor, descriptors[0].Characteristic);
            // With the default flag the CCCD is listed first, in device order.
            Assert.Equal(new[] { GattConsts.Uuids.CccdUuid, Rig.UserDescriptionUuid }, new Rig().Sensor.Descriptors.Select(d => d.Uuid));

            rig.Connection.Disconnect();
            // The cached list needs no link, so the same list is still returned after the
            // disconnect.
            Assert.Same(descriptors, rig.Sensor.Descriptors);
            // The alert's list was never built, so building it now fails on the dropped link.
            Assert.Throws<InvalidOperationException>(() => rig.Alert.Descriptors);
        }

        [Fact]
        public async Task Descriptor_ReadsAndWritesTheDevice()
        {
            var sensor = new Rig().Sensor;
            var description = sensor.Descriptors.Single(d => d.Uuid == Rig.UserDescriptionUuid);

            Assert.Equal("Temperature", Encoding.UTF8.GetString(description.ReadValue().Data));
            await description.WriteValueAsync(new GattValue(Encoding.UTF8.GetBytes("Room")));
            // Writing the user description descriptor changes what UserDescription reports.
            Assert.Equal("Room", sensor.UserDescription);
            description.WriteValueWithoutResponse(Encoding.UTF8.GetBytes("Hall"));
            Assert.Equal("Hall", Encoding.UTF8.GetString((await description.ReadValueAsync()).Data));
        }

        [Fact]
        public void Describe_ShowsTheBaseCharacteristic()
        {
            var rig = new Rig();
            var sensor = (ICharacteristicEx)rig.Sensor;

            Assert.Equal(Rig.SensorUuid, sensor.Uuid);
            Assert.Equal("Temperature", sensor.UserDescription);
            Assert.Equal(Rig.SensorProperties, sensor.Properties);
            Assert.True(sensor.CanRead && sensor.CanWrite && sensor.CanWriteWithoutResponse && sensor.CanWriteAny && sensor.CanNotify);
            Assert.False(sensor.CanIndicate);
            // The value handle sits one past the declaration handle.
            Assert.Equal(sensor.Handle.Value + 1, sensor.ValueHandle.Value);
            Assert.Same(rig.Connection.Characteristics[0], sensor.GetByType<IBaseCharacteristic>());
            // GetByType returns null for a type the wrapper does not hold.
            Assert.Null(sensor.GetByType<IGattEntityBase>());
        }

        [Fact]
        public void FixupConnection_RepointsCharacteristicsAndBuiltDescriptors()
        {
            var rig = new Rig();
            var sensor = (ICharacteristicEx)rig.Sensor;
            // Index 1 is the user description, since the default Rig lists the CCCD first. It is
            // built before the disconnect so that the fixup has a descriptor to repoint.
            var description = (IDescriptorEx)sensor.Descriptors[1];

            rig.Connection.Disconnect();
            var connection = rig.Device.Connect();
            // The same Service is repointed in place, so wrappers obtained earlier keep working.
            rig.Service.FixupConnection(new ConnectionStatus(connection), connection);

            Assert.Same(connection.Characteristics[0], sensor.GetByType<IBaseCharacteristic>());
            Assert.Same(connection.Characteristics[0].Descriptors[1], description.GetByType<IBaseDescriptor>());
            // Reads through the old wrappers reach the new connection's objects.
            Assert.Equal(new byte[] { 0x10, 0x09 }, sensor.ReadValue().Data);
            Assert.Equal("Temperature", Encoding.UTF8.GetString(description.ReadValue().Data));
        }

        [Fact]
        public async Task Disconnected_CallsAreRefused_ButDisableDoesNothing()
        {
            var rig = new Rig();
            rig.Connection.Disconnect();

            Assert.Throws<InvalidOperationException>(() => rig.Sensor.ReadValue());
            // ReadValueAsync returns a task that fails when awaited, rather than throwing at the
            // call.
            var read = rig.Sensor.ReadValueAsync();
            await Assert.ThrowsAsync<InvalidOperationException>(() => read);
            // WriteValueAsync throws at the call itself, so the discard never receives a task.
            Assert.Throws<InvalidOperationException>(() => { _ = rig.Sensor.WriteValueAsync(new byte[] { 1 }); });
            // Disabling while disconnected returns without an error.
            rig.Sensor.DisableNotification();
            await rig.Alert.DisableIndicationAsync();
        }

        [Fact]
        public async Task BaseFailures_AreLoggedOnceAndRethrownUnchanged()
        {
            var log = new MemoryTarget { Layout = "${message}" };
            // Collects only Error and above, as bare messages.
            LogManager.Setup().LoadConfiguration(b => b.ForLogger().FilterMinLevel(LogLevel.Error).WriteTo(log));
            var alert = new Rig().Alert;

            try
            {
                var write = Assert.Throws<InvalidOperationException>(() => alert.WriteValue(new byte[] { 1 }));
                var read = Assert.Throws<InvalidOperationException>(() => alert.ReadValue());
                var enable = await Assert.ThrowsAsync<InvalidOperationException>(() => alert.EnableNotificationAsync(_ => { }));

                // The original frame survives in the stack trace, which shows the exception is
                // rethrown rather than wrapped or thrown anew.
                Assert.Contains("MustAllow", write.StackTrace);
                // There is exactly one entry per failure, in call order: the method name, a colon,
                // then the exception message.
                Assert.Equal(new[] { $"Exception in WriteValue : {write.Message}", $"Exception in ReadValue : {read.Message}",
                                     $"Exception in EnableNotificationAsync : {enable.Message}" },
                             log.Logs);
            }
            finally
            {
                // A failed assertion must not leave the memory target in the global configuration.
                LogManager.Configuration = null;
            }
        }

        [Fact]
        public async Task NullArguments_ThrowArgumentNullException()
        {
            var sensor = new Rig().Sensor;

            Assert.Throws<ArgumentNullException>(() => sensor.WriteValue((byte[])null));
            // The sensor cannot indicate, yet a null callback still yields ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => sensor.EnableIndication(null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => sensor.Descriptors[0].WriteValueAsync((GattValue)null));
        }

        [Fact]
        public void Equality_FollowsTheBaseObject_AndDisposeDisposesIt()
        {
            var rig = new Rig();
            // A second Service over the same base characteristics yields distinct wrappers around
            // the same objects.
            var same = new Service(rig.Connection.Characteristics, new ConnectionStatus(rig.Connection), true).Characteristics[0];

            Assert.True(rig.Sensor.Equals(same));
            // The equality operator on Characteristic agrees with Equals.
            Assert.True((Characteristic)rig.Sensor == (Characteristic)same);
            Assert.False(rig.Sensor.Equals(rig.Alert));
            // Descriptor equality also follows the base descriptor.
            Assert.True(rig.Sensor.Descriptors[1].Equals(same.Descriptors[1]));

            rig.Sensor.Dispose();
            // Disposing one wrapper disposes the shared base object, so the other wrapper fails
            // too.
            Assert.Throws<ObjectDisposedException>(() => same.ReadValue());
        }
    }

    /// <summary>
    /// A device with a sensor (read, write, notify, CCCD, user description) and an indicate-only
    /// alert, connected and wrapped by a Service as the example does.
    /// </summary>
    internal sealed class Rig
    {
        public static readonly Uuid SensorUuid          = new Uuid(0x2A6E);
        public static readonly Uuid AlertUuid           = new Uuid(0x2A06);
        public static readonly Uuid UserDescriptionUuid = new Uuid(0x2901);
        public const CharProperties SensorProperties    =
            CharProperties.Read | CharProperties.Write | CharProperties.WriteWithoutResponse | CharProperties.Notify;

        /// <summary>
        /// The flag is passed on to Service. The default true lists CCCDs, which Cccd relies on.
        /// </summary>
        public Rig(bool enableAllDescriptors = true)
        {
            Device.AddCharacteristic(SensorUuid, SensorProperties, new byte[] { 0x10, 0x09 },
                                     (GattConsts.Uuids.CccdUuid, new byte[] { 0, 0 }),
                                     (UserDescriptionUuid, Encoding.UTF8.GetBytes("Temperature")));
            Device.AddCharacteristic(AlertUuid, CharProperties.Indicate, new byte[] { 0 },
                                     (GattConsts.Uuids.CccdUuid, new byte[] { 0, 0 }));
            Connection = Device.Connect();
            Service    = new Service(Connection.Characteristics, new ConnectionStatus(Connection), enableAllDescriptors);
        }

        public SimulatedDevice Device { get; } = new SimulatedDevice();
        public Connection Connection { get; }
        public Service Service { get; }
        /// <summary>
        /// Each access reads Service.Characteristics anew. Sensor is index 0 because it was added
        /// to the device first.
        /// </summary>
        public ICharacteristic Sensor => Service.Characteristics[0];
        public ICharacteristic Alert => Service.Characteristics[1];

        /// <summary>
        /// Returns the raw CCCD bytes. Single throws if the Rig was built with enableAllDescriptors
        /// false, because the CCCD is then not listed.
        /// </summary>
        public byte[] Cccd(ICharacteristic characteristic) =>
            characteristic.Descriptors.Single(d => d.Uuid == GattConsts.Uuids.CccdUuid).ReadValue().Data;
    }
}
