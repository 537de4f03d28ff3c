/*
 * Pairs a received value with the characteristic wrapper that it arrived on, and
 * IndicationEventArgs extends it with an acknowledgement. The byte array is stored as passed,
 * without a copy.
 */
using System;

using Nibelung.CPD.GATT;

namespace Nibelung.Domain
{
    public class NotificationEventArgs : EventArgs
    {
        public NotificationEventArgs(ICharacteristic characteristic, byte[] value)
        {
            Characteristic = characteristic;
            Value          = value;
        }

        /// <summary>
        /// The wrapper that received the value.
        /// </summary>
        public ICharacteristic Characteristic { get; }

        public byte[] Value { get; }
    }
}
