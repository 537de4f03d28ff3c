/*
 * Carries an indication's value and its characteristic, plus an action that confirms the
 * indication to the device. The handler performs the confirmation itself by calling
 * SignalIndicationAck.
 */
using System;

using Nibelung.CPD.GATT;

namespace Nibelung.Domain
{
    public class IndicationEventArgs : NotificationEventArgs
    {
        private readonly Action _signalIndicationAck;

        public IndicationEventArgs(ICharacteristic characteristic, byte[] value, Action signalIndicationAck)
            : base(characteristic, value)
        {
            _signalIndicationAck = signalIndicationAck;
        }

        /// <summary>
        /// Confirms the indication to the device.
        /// </summary>
        public void SignalIndicationAck() => _signalIndicationAck();
    }
}
