// Stands in for the BLE device and for the base BLE library's connection to it: the device keeps
// its attribute values in memory, and each connection hands out its own base objects over them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using CyveZo.Nibelung.Communication.Base.ATT;
using CyveZo.Nibelung.Communication.Base.GATT;
using CyveZo.Nibelung.Core;
using CyveZo.Nibelung.Core.Domain;
using CyveZo.Nibelung.GATT;

namespace CyveZo.Nibelung.Simulation
{
    /// <summary>
    /// An in-memory BLE device. A characteristic takes two handles (declaration, value), each
    /// descriptor one more.
    /// </summary>
    public sealed class SimulatedDevice
    {
        private readonly Dictionary<ushort, byte[]> _values = new Dictionary<ushort, byte[]>();
        private ushort _nextHandle = 1;
        private Connection _connection;

        internal List<CharacteristicDefinition> Definitions { get; } = new List<CharacteristicDefinition>();

        public int AcknowledgedIndications { get; private set; }

        public void AddCharacteristic(Uuid uuid, CharProperties properties, byte[] value,
                                      params (Uuid Uuid, byte[] Value)[] descriptors)
        {
            var handle = new AttributeHandle(_nextHandle);
            _values[(ushort)(_nextHandle + 1)] = value;
            _nextHandle += 2;

            var descriptorHandles = new List<(Uuid, AttributeHandle)>();
            foreach (var descriptor in descriptors)
            {
                descriptorHandles.Add((descriptor.Uuid, new AttributeHandle(_nextHandle)));
                _values[_nextHandle++] = descriptor.Value;
            }

            Definitions.Add(new CharacteristicDefinition(uuid, properties, handle, descriptorHandles));
        }

        /// <summary>
        /// Drops the current connection, if any, and opens a new one.
        /// </summary>
        public Connection Connect()
        {
            _connection?.Disconnect();
            return _connection = new Connection(this);
        }

        /// <summary>
        /// Sets the value and sends it to the notification callback. Returns false when none is enabled.
        /// </summary>
        public bool Notify(Uuid uuid, byte[] value) => Send(uuid, value, false);

        /// <summary>
        /// Sets the value and sends it to the indication callback. Returns false when none is enabled.
        /// </summary>
        public bool Indicate(Uuid uuid, byte[] value) => Send(uuid, value, true);

        internal byte[] Read(AttributeHandle handle) => _values[handle.Value].ToArray();

        internal void Write(AttributeHandle handle, byte[] value) => _values[handle.Value] = value.ToArray();

        private bool Send(Uuid uuid, byte[] value, bool indication)
        {
            var characteristic = _connection?.Characteristics.OfType<SimulatedCharacteristic>().First(c => c.Uuid == uuid);
            var callback = indication ? characteristic?.IndicationCallback : characteristic?.NotificationCallback;
            if (callback == null || !_connection.IsConnected)
            {
                return false;
            }

            Write(characteristic.ValueHandle, value);
            callback(new ServerValueEventArgs(value.ToArray(), indication ? () => AcknowledgedIndications++ : null));
            return true;
        }
    }

    internal sealed record CharacteristicDefinition(Uuid Uuid, CharProperties Properties, AttributeHandle Handle,
                                                    IReadOnlyList<(Uuid Uuid, AttributeHandle Handle)> Descriptors);

    /// <summary>
    /// One link to the device. Its base objects throw once it is dropped.
    /// </summary>
    public sealed class Connection : IGattEntityFactory
    {
        internal Connection(SimulatedDevice device)
        {
            Characteristics = device.Definitions.Select(d => new SimulatedCharacteristic(this, device, d)).ToList();
        }

        public bool IsConnected { get; private set; } = true;

        public IReadOnlyList<ICharacteristic> Characteristics { get; }

        public void Disconnect() => IsConnected = false;

        public ICharacteristic RecreateCharacteristic(ICharacteristic characteristic) =>
            Characteristics.Single(c => c.Handle == characteristic.Handle);

        public IDescriptor RecreateDescriptor(IDescriptor descriptor) =>
            Characteristics.SelectMany(c => c.Descriptors).Single(d => d.Handle == descriptor.Handle);

        internal void MustBeConnected()
        {
            if (!IsConnected) { throw new InvalidOperationException("The connection was dropped."); }
        }
    }

    internal sealed class SimulatedCharacteristic : ICharacteristic
    {
        private static readonly Uuid UserDescriptionUuid = new Uuid(0x2901);

        private readonly Connection      _connection;
        private readonly SimulatedDevice _device;
        private          bool            _disposed;

        public SimulatedCharacteristic(Connection connection, SimulatedDevice device, CharacteristicDefinition definition)
        {
            _connection = connection;
            _device     = device;
            Uuid        = definition.Uuid;
            Properties  = definition.Properties;
            Handle      = definition.Handle;
            Descriptors = definition.Descriptors.Select(d => new SimulatedDescriptor(connection, device, d.Uuid, d.Handle)).ToList();
        }

        public Uuid Uuid { get; }
        public AttributeHandle Handle { get; }
        public AttributeHandle ValueHandle => new AttributeHandle((ushort)(Handle.Value + 1));
        public CharProperties Properties { get; }
        public IReadOnlyList<IDescriptor> Descriptors { get; }
        public bool CanRead => Properties.HasFlag(CharProperties.Read);
        public bool CanWrite => Properties.HasFlag(CharProperties.Write);
        public bool CanWriteWithoutResponse => Properties.HasFlag(CharProperties.WriteWithoutResponse);
        public bool CanWriteAny => CanWrite || CanWriteWithoutResponse;
        public bool CanNotify => Properties.HasFlag(CharProperties.Notify);
        public bool CanIndicate => Properties.HasFlag(CharProperties.Indicate);

        public string UserDescription =>
            Descriptors.FirstOrDefault(d => d.Uuid == UserDescriptionUuid) is { } d ? Encoding.UTF8.GetString(_device.Read(d.Handle)) : null;

        internal Action<ServerValueEventArgs> NotificationCallback { get; private set; }
        internal Action<ServerValueEventArgs> IndicationCallback { get; private set; }

        public byte[] ReadValue()
        {
            MustAllow(CharProperties.Read);
            return _device.Read(ValueHandle);
        }

        public Task<byte[]> ReadValueAsync() => Task.Run(ReadValue);

        public void WriteValue(byte[] value)
        {
            MustAllow(CharProperties.Write);
            _device.Write(ValueHandle, value);
        }

        public Task WriteValueAsync(byte[] value) => Task.Run(() => WriteValue(value));

        public void WriteValueWithoutResponse(byte[] value)
        {
            MustAllow(CharProperties.WriteWithoutResponse);
            _device.Write(ValueHandle, value);
        }

        public Task WriteValueWithoutResponseAsync(byte[] value) => Task.Run(() => WriteValueWithoutResponse(value));

        /// <summary>
        /// A long write ends in the same stored value as a plain write.
        /// </summary>
        public void WriteLongValue(byte[] value) => WriteValue(value);

        public Task WriteLongValueAsync(byte[] value) => Task.Run(() => WriteLongValue(value));

        public void EnableNotification(Action<ServerValueEventArgs> callback, bool writeCccd)
        {
            MustAllow(CharProperties.Notify);
            if (writeCccd) { WriteCccd(0x01); }
            NotificationCallback = callback;
        }

        public Task EnableNotificationAsync(Action<ServerValueEventArgs> callback, bool writeCccd) =>
            Task.Run(() => EnableNotification(callback, writeCccd));

        public void DisableNotification()
        {
            MustAllow(CharProperties.Notify);
            NotificationCallback = null;
            WriteCccd(0x00);
        }

        public Task DisableNotificationAsync() => Task.Run(DisableNotification);

        public void EnableIndication(Action<ServerValueEventArgs> callback, bool writeCccd)
        {
            MustAllow(CharProperties.Indicate);
            if (writeCccd) { WriteCccd(0x02); }
            IndicationCallback = callback;
        }

        public Task EnableIndicationAsync(Action<ServerValueEventArgs> callback, bool writeCccd) =>
            Task.Run(() => EnableIndication(callback, writeCccd));

        public void DisableIndication()
        {
            MustAllow(CharProperties.Indicate);
            IndicationCallback = null;
            WriteCccd(0x00);
        }

        public Task DisableIndicationAsync() => Task.Run(DisableIndication);

        public void Dispose() => _disposed = true;

        private void WriteCccd(byte bits)
        {
            var cccd = Descriptors.FirstOrDefault(d => d.Uuid == GattConsts.Uuids.CccdUuid);
            if (cccd != null) { _device.Write(cccd.Handle, new byte[] { bits, 0x00 }); }
        }

        private void MustAllow(CharProperties property)
        {
            if (_disposed) { throw new ObjectDisposedException(nameof(ICharacteristic)); }
            _connection.MustBeConnected();
            if (!Properties.HasFlag(property)) { throw new InvalidOperationException($"{property} is not permitted on {Uuid}."); }
        }
    }

    internal sealed class SimulatedDescriptor : IDescriptor
    {
        private readonly Connection      _connection;
        private readonly SimulatedDevice _device;

        public SimulatedDescriptor(Connection connection, SimulatedDevice device, Uuid uuid, AttributeHandle handle)
        {
            _connection = connection;
            _device     = device;
            Uuid        = uuid;
            Handle      = handle;
        }

        public Uuid Uuid { get; }
        public AttributeHandle Handle { get; }

        public byte[] ReadValue()
        {
            _connection.MustBeConnected();
            return _device.Read(Handle);
        }

        public Task<byte[]> ReadValueAsync() => Task.Run(ReadValue);

        public void WriteValue(byte[] value)
        {
            _connection.MustBeConnected();
            _device.Write(Handle, value);
        }

        public Task WriteValueAsync(byte[] value) => Task.Run(() => WriteValue(value));

        public void WriteValueWithoutResponse(byte[] value) => WriteValue(value);

        public Task WriteValueWithoutResponseAsync(byte[] value) => Task.Run(() => WriteValue(value));
    }
}
