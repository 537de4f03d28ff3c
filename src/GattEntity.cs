using System;

using CyveZo.Nibelung.GATT;

using Nibelung.CPD.Device;

namespace Nibelung.CPD.Internal
{
    /// <summary>
    /// Base of every wrapper: holds the connection status and re-points it on a reconnect.
    /// </summary>
    internal abstract class GattEntity : IDisposable
    {
        protected GattEntity(IConnectionStatus connectionStatus)
        {
            ConnectionStatus = connectionStatus;
        }

        protected IConnectionStatus ConnectionStatus { get; private set; }

        public bool IsConnected => ConnectionStatus.IsConnected;

        /// <summary>
        /// Re-points this entity at a new connection after a reconnect.
        /// </summary>
        public void FixupConnection(IConnectionStatus connectionStatus, IGattEntityFactory gattFactory)
        {
            FixupConnectionInternal(connectionStatus, gattFactory);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void MustBeConnected()
        {
            if (!IsConnected) { throw new InvalidOperationException("The device is not connected."); }
        }

        protected virtual void FixupConnectionInternal(IConnectionStatus connectionStatus, IGattEntityFactory gattFactory)
        {
            ConnectionStatus = connectionStatus;
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
