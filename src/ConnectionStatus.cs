using CyveZo.Nibelung.Simulation;

namespace Nibelung.CPD.Device
{
    /// <summary>
    /// Reports the state of one base-library connection, so a dropped link reads as not connected.
    /// </summary>
    internal sealed class ConnectionStatus : IConnectionStatus
    {
        private readonly Connection _connection;

        public ConnectionStatus(Connection connection)
        {
            _connection = connection;
        }

        public bool IsConnected => _connection.IsConnected;
    }
}
