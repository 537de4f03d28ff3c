using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Nibelung.CPD.GATT
{
    /// <summary>
    /// The read-only descriptors of one characteristic.
    /// </summary>
    public sealed class DescriptorCollection : ReadOnlyCollection<IDescriptor>
    {
        public DescriptorCollection(IEnumerable<IDescriptor> descriptors)
            : base(descriptors.ToList())
        {
        }
    }
}
