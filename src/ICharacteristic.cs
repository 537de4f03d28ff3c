/*
 * Defines the public contract for one characteristic of a connected device: its identity,
 * permission flags and descriptors, value reads, the several kinds of write, and switching
 * notifications and indications on and off. Each operation has a synchronous and a Task-returning
 * form. Values come out as GattValue and go in as either raw bytes or a GattValue. Received values
 * reach the caller through the NotificationCallback and IndicationCallback delegates.
 */
using System;
using System.Threading.Tasks;

using CyveZo.Nibelung.Core;
using CyveZo.Nibelung.Core.Domain;

using Nibelung.Domain;

namespace Nibelung.CPD.GATT
{
    /// <summary>
    /// One characteristic of a connected device. Reads, writes and enable calls need the connection.
    /// </summary>
    public interface ICharacteristic : IEquatable<ICharacteristic>, IDisposable
    {
        IService Service { get; }
        object Tag { get; set; }
        Uuid Uuid { get; }
        string UserDescription { get; }
        bool CanRead { get; }
        bool CanWrite { get; }
        bool CanWriteWithoutResponse { get; }
        bool CanWriteAny { get; }
        bool CanNotify { get; }
        bool CanIndicate { get; }
        CharProperties Properties { get; }
        DescriptorCollection Descriptors { get; }

        GattValue ReadValue();
        Task<GattValue> ReadValueAsync();
        /// <summary>
        /// The two overloads let callers pass raw bytes or a GattValue, and a GattValue can never
        /// hold a null array because its constructor rejects one.
        /// </summary>
        void WriteValue(GattValue value);
        void WriteValue(byte[] value);
        Task WriteValueAsync(GattValue value);
        Task WriteValueAsync(byte[] value);
        void WriteValueWithoutResponse(byte[] value);
        void WriteValueWithoutResponse(GattValue value);
        Task WriteValueWithoutResponseAsync(byte[] value);
        Task WriteValueWithoutResponseAsync(GattValue value);
        void WriteLongValue(byte[] value);
        void WriteLongValue(GattValue value);
        Task WriteLongValueAsync(byte[] value);
        Task WriteLongValueAsync(GattValue value);

        void EnableNotification(NotificationCallback callback);
        Task EnableNotificationAsync(NotificationCallback callback);
        void EnableNotificationWithoutCCCD(NotificationCallback callback);
        Task EnableNotificationWithoutCCCDAsync(NotificationCallback callback);
        void DisableNotification();
        Task DisableNotificationAsync();
        void EnableIndication(IndicationCallback callback);
        Task EnableIndicationAsync(IndicationCallback callback);
        void EnableIndicationWithoutCCCD(IndicationCallback callback);
        Task EnableIndicationWithoutCCCDAsync(IndicationCallback callback);
        void DisableIndication();
        Task DisableIndicationAsync();
    }
}
