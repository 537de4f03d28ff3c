using CyveZo.Nibelung.Core.Domain;

namespace Nibelung.CPD.GATT
{
    /// <summary>
    /// Reaches the wrapped base-library descriptor and its handle.
    /// </summary>
    public interface IDescriptorEx : IDescriptor
    {
        TOut GetByType<TOut>() where TOut : class;
        AttributeHandle Handle { get; }
    }
}
