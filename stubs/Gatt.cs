// Stands in for the base BLE library: its GATT constants, base interfaces and server value events.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using CyveZo.Nibelung.Communication.Base.ATT;
using CyveZo.Nibelung.Core;
using CyveZo.Nibelung.Core.Domain;

using ICharacteristic = CyveZo.Nibelung.Communication.Base.GATT.ICharacteristic;
using IDescriptor = CyveZo.Nibelung.Communication.Base.GATT.IDescriptor;

namespace CyveZo.Nibelung.GATT
{
    public static class GattConsts
    {
        public static class Uuids
        {
            /// <summary>
            /// Client Characteristic Configuration Descriptor.
            /// </summary>
            public static readonly Uuid CccdUuid = new Uuid(0x2902);
        }
    }

    /// <summary>
    /// Gives the object of this connection that stands for an object of an earlier one.
    /// </summary>
    public interface IGattEntityFactory
    {
        ICharacteristic RecreateCharacteristic(ICharacteristic characteristic);

        IDescriptor RecreateDescriptor(IDescriptor descriptor);
    }
}

namespace CyveZo.Nibelung.Communication.Base.ATT
{
    /// <summary>
    /// A value that the server sent as a notification or an indication.
    /// </summary>
    public sealed class ServerValueEventArgs : EventArgs
    {
        private readonly Action _acknowledge;

        public ServerValueEventArgs(byte[] value, Action acknowledge)
        {
            Value        = value;
            _acknowledge = acknowledge;
        }

        public byte[] Value { get; }

        /// <summary>
        /// Confirms an indication to the server. Does nothing for a notification.
        /// </summary>
        public void SignalIndicationAck() => _acknowledge?.Invoke();
    }
}

namespace CyveZo.Nibelung.Communication.Base.GATT
{
    public interface IGattEntityBase
    {
        Uuid Uuid { get; }

        AttributeHandle Handle { get; }
    }

    public interface ICharacteristic : IGattEntityBase, IDisposable
    {
        AttributeHandle ValueHandle { get; }
        string UserDescription { get; }
        CharProperties Properties { get; }
        bool CanRead { get; }
        bool CanWrite { get; }
        bool CanWriteWithoutResponse { get; }
        bool CanWriteAny { get; }
        bool CanNotify { get; }
        bool CanIndicate { get; }
        IReadOnlyList<IDescriptor> Descriptors { get; }

        byte[] ReadValue();
        Task<byte[]> ReadValueAsync();
        void WriteValue(byte[] value);
        Task WriteValueAsync(byte[] value);
        void WriteValueWithoutResponse(byte[] value);
        Task WriteValueWithoutResponseAsync(byte[] value);
        void WriteLongValue(byte[] value);
        Task WriteLongValueAsync(byte[] value);

        void EnableNotification(Action<ServerValueEventArgs> callback, bool writeCccd);
        Task EnableNotificationAsync(Action<ServerValueEventArgs> callback, bool writeCccd);
        void DisableNotification();
        Task DisableNotificationAsync();
        void EnableIndication(Action<ServerValueEventArgs> callback, bool writeCccd);
        Task EnableIndicationAsync(Action<ServerValueEventArgs> callback, bool writeCccd);
        void DisableIndication();
        Task DisableIndicationAsync();
    }

    public interface IDescriptor : IGattEntityBase
    {
        byte[] ReadValue();
        Task<byte[]> ReadValueAsync();
        void WriteValue(byte[] value);
        Task WriteValueAsync(byte[] value);
        void WriteValueWithoutResponse(byte[] value);
        Task WriteValueWithoutResponseAsync(byte[] value);
    }
}
