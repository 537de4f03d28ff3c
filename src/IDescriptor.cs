/*
 * Defines one descriptor of a characteristic: its parent, a caller-set Tag, its UUID, and reads
 * and writes in synchronous and Task-returning forms. Reads return a GattValue, and writes take
 * raw bytes or a GattValue. Unlike ICharacteristic, it does not extend IDisposable.
 */
using System;
using System.Threading.Tasks;

using CyveZo.Nibelung.Core.Domain;

using Nibelung.Domain;

namespace Nibelung.CPD.GATT
{
    /// <summary>
    /// One descriptor of a characteristic. Reads and writes need the connection.
    /// </summary>
    public interface IDescriptor : IEquatable<IDescriptor>
    {
        ICharacteristic Characteristic { get; }
        object Tag { get; set; }
        Uuid Uuid { get; }

        GattValue ReadValue();
        Task<GattValue> ReadValueAsync();
        void WriteValue(byte[] value);
        void WriteValue(GattValue value);
        Task WriteValueAsync(byte[] value);
        Task WriteValueAsync(GattValue value);
        void WriteValueWithoutResponse(byte[] value);
        void WriteValueWithoutResponse(GattValue value);
        Task WriteValueWithoutResponseAsync(byte[] value);
        Task WriteValueWithoutResponseAsync(GattValue value);
    }
}
