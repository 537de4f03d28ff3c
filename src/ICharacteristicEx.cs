using CyveZo.Nibelung.Core.Domain;

namespace Nibelung.CPD.GATT
{
    /// <summary>
    /// Reaches the wrapped base-library characteristic and its handles.
    /// </summary>
    public interface ICharacteristicEx : ICharacteristic
    {
        TOut GetByType<TOut>() where TOut : class;
        AttributeHandle Handle { get; }
        AttributeHandle ValueHandle { get; }
    }
}
