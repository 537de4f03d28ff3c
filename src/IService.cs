using System.Collections.Generic;

namespace Nibelung.CPD.GATT
{
    /// <summary>
    /// The parent of a group of characteristics.
    /// </summary>
    public interface IService
    {
        IReadOnlyList<ICharacteristic> Characteristics { get; }
    }
}
