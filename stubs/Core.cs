// Stands in for the base BLE library: its UUID, attribute handle and characteristic property types.
using System;

namespace CyveZo.Nibelung.Core.Domain
{
    /// <summary>
    /// A Bluetooth UUID. A 16-bit id is placed on the Bluetooth base UUID.
    /// </summary>
    public readonly record struct Uuid(Guid Value)
    {
        public Uuid(ushort shortUuid)
            : this(new Guid($"0000{shortUuid:x4}-0000-1000-8000-00805f9b34fb"))
        {
        }

        public override string ToString() => Value.ToString();
    }

    /// <summary>
    /// The handle of one attribute on the device.
    /// </summary>
    public readonly record struct AttributeHandle(ushort Value);
}

namespace CyveZo.Nibelung.Core
{
    /// <summary>
    /// The characteristic property bits of the Bluetooth Core specification.
    /// </summary>
    [Flags]
    public enum CharProperties : byte
    {
        Broadcast                 = 0x01,
        Read                      = 0x02,
        WriteWithoutResponse      = 0x04,
        Write                     = 0x08,
        Notify                    = 0x10,
        Indicate                  = 0x20,
        AuthenticatedSignedWrites = 0x40,
        ExtendedProperties        = 0x80,
    }
}
