/*
 * Wraps one base GATT descriptor under a parent characteristic, forwarding its UUID and handle.
 * Reads and writes require a connection and run through ActionLogHelper. Characteristic's
 * Descriptors getter creates instances, passing the parent and its connection status, and
 * FixupConnectionInternal later swaps the wrapped descriptor for the factory's recreated one.
 * Equality and hashing follow the wrapped descriptor, so two wrappers over equal base descriptors
 * compare equal.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

using CyveZo.Nibelung.Communication.Base.GATT;
using CyveZo.Nibelung.Core.Domain;
using CyveZo.Nibelung.GATT;

using Nibelung.CPD.Device;
using Nibelung.CPD.Internal;
using Nibelung.Domain;

using NLog;
using IBaseDescriptor = CyveZo.Nibelung.Communication.Base.GATT.IDescriptor;

namespace Nibelung.CPD.GATT
{
    internal sealed class Descriptor : GattEntity, IDescriptorEx
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IBaseDescriptor   _gattDescriptor;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly ActionLogHelper ActionLogHelper = new ActionLogHelper(Logger);

        [DebuggerStepThrough]
        [EditorBrowsable(EditorBrowsableState.Never)]
        TOut IDescriptorEx.GetByType<TOut>()
        {
            // Only an exact match on IBaseDescriptor yields the wrapped object; any other TOut
            // returns null.
            if (typeof(TOut) == typeof(IBaseDescriptor))
            {
                return _gattDescriptor as TOut;
            }

            return null;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        AttributeHandle IDescriptorEx.Handle
        {
            [DebuggerStepThrough] 
            get => _gattDescriptor.Handle;
        }

        /// <summary>
        /// Parent characteristic given at construction; the constructor rejects null, so it is
        /// never null.
        /// </summary>
        public ICharacteristic Characteristic { get; }

        public object Tag { get; set; }

        public Uuid Uuid
        {
            [DebuggerStepThrough] 
            get => _gattDescriptor.Uuid;
        }

        #region Constructor

        public Descriptor(ICharacteristic characteristic, IBaseDescriptor gattDescriptor, IConnectionStatus connectionStatus)
                                                                                  : base(connectionStatus)
        {
            Characteristic = characteristic ?? throw new ArgumentNullException(nameof(characteristic));
            _gattDescriptor = gattDescriptor ?? throw new ArgumentNullException(nameof(gattDescriptor));
        }

        #endregion Constructor

        #region Communication Methods

        /// <summary>
        /// Unlike Characteristic.ReadValue, the read and its GattValue wrapping both run inside
        /// ActionLogHelper, and the helper's result is returned.
        /// </summary>
        public GattValue ReadValue()
        {
            MustBeConnected();

            return ActionLogHelper.ActionLogException(() => new GattValue(_gattDescriptor.ReadValue()),
                                                      nameof(ReadValue));
        }
    
        public async Task<GattValue> ReadValueAsync()
        {
            MustBeConnected();

            // The raw value is awaited through ActionLogHelper and wrapped in a GattValue only
            // after that completes.
            return new GattValue(await ActionLogHelper.ActionLogExceptionAsync(() => _gattDescriptor.ReadValueAsync(),
                                                      nameof(ReadValueAsync))
                                          .ConfigureAwait(false));
        }

        /// <summary>
        /// The null check precedes the connection check. This byte[] overload writes the same bytes
        /// twice in one ActionLogHelper call, so the second write runs only if the first returns
        /// without throwing; WriteValueAsync and the GattValue overloads write once.
        /// </summary>
        public void WriteValue(byte[] value)
        {
            if (value == null) { throw new ArgumentNullException(nameof(value)); }
            MustBeConnected();

            // Calling twice, 1st uses 0x12, 2nd used 0x52
            ActionLogHelper.ActionLogException(
                () => { _gattDescriptor.WriteValue(value); _gattDescriptor.WriteValue(value); },
                nameof(WriteValue));
        }

        /// <summary>
        /// Performs a single asynchronous write of the given bytes, awaited through
        /// ActionLogHelper.
        /// </summary>
        public async Task WriteValueAsync(byte[] value)
        {
            if (value == null) { throw new ArgumentNullException(nameof(value)); }
            MustBeConnected();

            await ActionLogHelper.ActionLogExceptionAsync(
                                     () => _gattDescriptor.WriteValueAsync(value),
                                     nameof(WriteValueAsync))
                                 .ConfigureAwait(false);
        }

        public void WriteValue(GattValue value)
        {
            if (value == null) { throw new ArgumentNullException(nameof(value)); }
            MustBeConnected();

            ActionLogHelper.ActionLogException(
                () => { _gattDescriptor.WriteValue(value.Data); },
                nameof(WriteValue));
        }

        public async Task WriteValueAsync(GattValue value)
        {
            if (value == null) { throw new ArgumentNullException(nameof(value)); }
            MustBeConnected();

            await ActionLogHelper.ActionLogExceptionAsync(
                                     () => _gattDescriptor.WriteValueAsync(value.Data),
                                     nameof(WriteValueAsync))
                                 .ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the bytes with the base write-without-response call inside ActionLogHelper under
        /// the method's name.
        /// </summary>
        public void WriteValueWithoutResponse(byte[] value)
        {
            if (value == null) { throw new ArgumentNullException(nameof(value)); }
            MustBeConnected();

            ActionLogHelper.ActionLogException(
                () => { _gattDescriptor.WriteValueWithoutResponse(value); },
                nameof(WriteValueWithoutResponse));
        }

        public async Task WriteValueWithoutResponseAsync(byte[] value)
        {
            if (value == null) { throw new ArgumentNullException(nameof(value)); }
            MustBeConnected();

            await ActionLogHelper.ActionLogExceptionAsync(
                                     () => _gattDescriptor.WriteValueWithoutResponseAsync(value),
                                     nameof(WriteValueWithoutResponseAsync))
                                 .ConfigureAwait(false);
        }

        public void WriteValueWithoutResponse(GattValue value)
        {
            if (value == null) { throw new ArgumentNullException(nameof(value)); }
            MustBeConnected();

            ActionLogHelper.ActionLogException(
                () => { _gattDescriptor.WriteValueWithoutResponse(value.Data); },
                nameof(WriteValueWithoutResponse));
        }

        public async Task WriteValueWithoutResponseAsync(GattValue value)
        {
            if (value == null) { throw new ArgumentNullException(nameof(value)); }
            MustBeConnected();

            await ActionLogHelper.ActionLogExceptionAsync(
                                     () => _gattDescriptor.WriteValueWithoutResponseAsync(value.Data),
                                     nameof(WriteValueWithoutResponseAsync))
                                 .ConfigureAwait(false);
        }

        #endregion Communication Methods


        #region Basic Overrides

        /// <summary>
        /// Two wrappers are equal when their base descriptors compare equal; any other IDescriptor
        /// implementation is never equal.
        /// </summary>
        public bool Equals(IDescriptor other) => other is Descriptor d && _gattDescriptor.Equals(d._gattDescriptor);

        public override bool Equals(object obj)
        {
            if (obj is null) { return false; }
            if (ReferenceEquals(this, obj)) { return true; }

            // The exact runtime-type match comes first, so the cast to IDescriptor cannot fail.
            return obj.GetType() == GetType() && Equals((IDescriptor)obj);
        }

        /// <summary>
        /// Hashes the same object Equals compares, so the hash follows whichever descriptor
        /// FixupConnectionInternal last installed.
        /// </summary>
        public override int GetHashCode() => _gattDescriptor.GetHashCode();

        /// <summary>
        /// object.Equals treats two nulls as equal and one null as unequal, then calls the instance
        /// Equals(object).
        /// </summary>
        public static bool operator==(Descriptor left, Descriptor right) => object.Equals(left, right);

        public static bool operator!=(Descriptor left, Descriptor right) => !object.Equals(left, right);

        /// <summary>
        /// A descriptor has no cached children, so after the base fixup only the wrapped descriptor
        /// is recreated through the factory.
        /// </summary>
        protected override void FixupConnectionInternal(IConnectionStatus connectionStatus, IGattEntityFactory gattFactory)
        {
            base.FixupConnectionInternal(connectionStatus, gattFactory);
            _gattDescriptor = gattFactory.RecreateDescriptor(_gattDescriptor);
        }

        [ExcludeFromCodeCoverage]
        public override string ToString() => Uuid.ToString();

        #endregion Basic Overrides
    }
}
