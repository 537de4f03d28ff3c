using System;

namespace Nibelung.Domain
{
    /// <summary>
    /// The bytes of a characteristic or descriptor value.
    /// </summary>
    public sealed class GattValue
    {
        public GattValue(byte[] data)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data));
        }

        public byte[] Data { get; }
    }
}
