/*
 * Wraps the base-library characteristics of one connection as Characteristic objects that point
 * back at this service and share its connection status. After a reconnect, the service updates its
 * own status first and then passes the new status and factory on to each wrapped characteristic.
 */
using System.Collections.Generic;
using System.Linq;

using CyveZo.Nibelung.GATT;

using Nibelung.CPD.Device;
using Nibelung.CPD.Internal;

using IBaseCharacteristic = CyveZo.Nibelung.Communication.Base.GATT.ICharacteristic;

namespace Nibelung.CPD.GATT
{
    /// <summary>
    /// The start: wraps each base characteristic of one connection, and passes a fixup on to them.
    /// </summary>
    internal sealed class Service : GattEntity, IService
    {
        public Service(IEnumerable<IBaseCharacteristic> gattCharacteristics, IConnectionStatus connectionStatus,
                       bool enableAllDescriptors)
            : base(connectionStatus)
        {
            // ToList builds the wrappers once, at construction, so every read of Characteristics
            // returns the same objects.
            Characteristics = gattCharacteristics.Select(c => new Characteristic(this, c, connectionStatus, enableAllDescriptors))
                                                 .ToList();
        }

        public IReadOnlyList<ICharacteristic> Characteristics { get; }

        protected override void FixupConnectionInternal(IConnectionStatus connectionStatus, IGattEntityFactory gattFactory)
        {
            base.FixupConnectionInternal(connectionStatus, gattFactory);
            // OfType skips any entry that is not a Characteristic instead of failing on a cast.
            foreach (var c in Characteristics.OfType<Characteristic>())
            {
                c.FixupConnection(connectionStatus, gattFactory);
            }
        }
    }
}
