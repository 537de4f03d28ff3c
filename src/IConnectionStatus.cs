/*
 * Reports whether the link that a GATT wrapper depends on is still up.
 */
namespace Nibelung.CPD.Device
{
    public interface IConnectionStatus
    {
        bool IsConnected { get; }
    }
}
