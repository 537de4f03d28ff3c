/*
 * Wraps one base GATT characteristic from the communication layer and exposes it as
 * ICharacteristicEx. Properties such as Uuid, the Can* flags and Properties are read straight from
 * the wrapped object. Reads, writes and enable calls first check the connection, then run the base
 * call inside either a try/catch that logs through Logger and rethrows, or ActionLogHelper. The
 * disable calls skip the work when disconnected. Descriptor wrappers are built lazily and cached,
 * and FixupConnectionInternal swaps in a recreated base characteristic before fixing up any cached
 * descriptors. Base notification and indication callbacks are turned into this layer's
 * event-argument types, with this wrapper as the source.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

using CyveZo.Nibelung.Communication.Base.ATT;
using CyveZo.Nibelung.Communication.Base.GATT;
using CyveZo.Nibelung.Core;
using CyveZo.Nibelung.Core.Domain;
using CyveZo.Nibelung.GATT;

using Nibelung.CPD.Device;
using Nibelung.CPD.Internal;
using Nibelung.Domain;

using NLog;
using Exception = System.Exception;
using IBaseCharacteristic = CyveZo.Nibelung.Communication.Base.GATT.ICharacteristic;
using IBaseDescriptor = CyveZo.Nibelung.Communication.Base.GATT.IDescriptor;

namespace Nibelung.CPD.GATT
{
    /// <summary>
    /// Wrapper around one base characteristic. GattEntity is the inherited source of
    /// MustBeConnected, IsConnected, ConnectionStatus and the FixupConnection and Dispose hooks
    /// used below.
    /// </summary>
    internal sealed class Characteristic : GattEntity, ICharacteristicEx
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private          IBaseCharacteristic _gattCharacteristic;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly bool               _enableAllDescriptors;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private          DescriptorCollection _descriptors;

        /// <summary>
        /// Shared by all instances of this class. ActionLogHelper is bound to this Logger, so both
        /// wrapped calls and try/catch paths log under the same class logger.
        /// </summary>
        private static readonly Logger         Logger = LogManager.GetCurrentClassLogger();
        private static readonly ActionLogHelper ActionLogHelper = new ActionLogHelper(Logger);

        [DebuggerStepThrough]
        [EditorBrowsable(EditorBrowsableState.Never)]
        TOut ICharacteristicEx.GetByType<TOut>()
        {
            // Only an exact match on IBaseCharacteristic yields the wrapped object. Any other TOut
            // returns null, even an interface the wrapped object implements, because the test
            // compares Type objects rather than checking assignability.
            if (typeof(TOut) == typeof(IBaseCharacteristic))
            {
                return _gattCharacteristic as TOut;
            }

            return null;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        AttributeHandle ICharacteristicEx.Handle
        {
            [DebuggerStepThrough] 
            get => _gattCharacteristic.Handle;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        AttributeHandle ICharacteristicEx.ValueHandle
        {
            [DebuggerStepThrough] 
            get => _gattCharacteristic.ValueHandle;
        }

        /// <summary>
        /// Get the parent service saved at the creation of the characteristic. No check capabilities done. 
        /// </summary>
        public IService Service { get; }

        /// <summary>
        /// Caller-owned value that nothing in this class reads or writes.
        /// </summary>
        public object Tag { get; set; }

        public Uuid Uuid
        {
            [DebuggerStepThrough] 
            get => _gattCharacteristic.Uuid;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string UserDescription
        {
            [DebuggerStepThrough] 
            get => _gattCharacteristic.UserDescription;
        }

        public bool CanRead
        {
            [DebuggerStepThrough] 
            get => _gattCharacteristic.CanRead;
        }

        public bool CanWrite
        {
            [DebuggerStepThrough] 
            get => _gattCharacteristic.CanWrite;
        }

        public bool CanWriteWithoutResponse
        {
            [DebuggerStepThrough] 
            get => _gattCharacteristic.CanWriteWithoutResponse;
        }

        public bool CanWriteAny
        {
            [DebuggerStepThrough] 
            get => _gattCharacteristic.CanWriteAny;
        }

        public bool CanNotify
        {
            [DebuggerStepThrough] 
            get => _gattCharacteristic.CanNotify;
        }

        public bool CanIndicate
        {
            [DebuggerStepThrough] 
            get => _gattCharacteristic.CanIndicate;
        }

        public CharProperties Properties
        {
            [DebuggerStepThrough] 
            get => _gattCharacteristic.Properties;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public DescriptorCollection Descriptors
        {
            [DebuggerStepThrough]
            get
            {
                // Only the first successful read builds the collection. If building throws,
                // _descriptors stays null and the next read retries the whole build.
                if (_descriptors == null)
                {
                    // The connection is required only while building. Once cached, the collection
                    // is returned with no connection check, even when disconnected.
                    MustBeConnected();

                    ActionLogHelper.ActionLogException(
                        () =>
                        {
                            // Each kept base descriptor is wrapped with this characteristic as its
                            // parent and the current ConnectionStatus, so descriptor calls use the
                            // same connection checks as this wrapper.
                            _descriptors = new DescriptorCollection(
                                _gattCharacteristic.Descriptors
                                                   .Where(DescriptorFilter)
                                                   .Select(d => new Descriptor(this, d, ConnectionStatus))
                                                   );
                        },
                        nameof(Descriptors));
                }

                return _descriptors;
            }
        }

        internal IBaseCharacteristic GattCharacteristic
        {
            [DebuggerStepThrough] 
            get => _gattCharacteristic;
        }

        #region Constructor

        public Characteristic(IService service, IBaseCharacteristic gattCharacteristic, IConnectionStatus connectionStatus,
                              bool enableAllDescriptors)
            : base(connectionStatus)
        {
            // Both the service and the base characteristic are required; a null for either throws
            // ArgumentNullException before any field is set from it.
            Service             = service ?? throw new ArgumentNullException(nameof(service));
            _gattCharacteristic = gattCharacteristic ?? throw new ArgumentNullException(nameof(gattCharacteristic));

            _enableAllDescriptors = enableAllDescriptors;
        }

        #endregion Constructor

        #region Basic Methods

        /// <summary>
        /// Runs the base fixup first, then asks the factory to recreate the wrapped characteristic
        /// from the current one. Every later forwarding call then goes to the recreated object.
        /// </summary>
        protected override void FixupConnectionInternal(IConnectionStatus connectionStatus, IGattEntityFactory gattFactory)
        {
            base.FixupConnectionInternal(connectionStatus, gattFactory);
            _gattCharacteristic = gattFactory.RecreateCharacteristic(_gattCharacteristic);

            // After updating itself -> Update descriptors if any
            if (_descriptors != null)
            {
                // Only cached entries of the concrete Descriptor type are fixed up. If Descriptors
                // was never read there is nothing to fix, and a later read builds wrappers from
                // the recreated characteristic.
                foreach (var descriptor in _descriptors.OfType<Descriptor>())
                {
                    descriptor.FixupConnection(connectionStatus, gattFactory);
                }
            }
        }

        #endregion Basic Methods

        #region Communication Methods

        /// <summary>
        /// Requires a connection, then wraps the raw bytes from the base read in a new GattValue.
        /// Failures are logged with the message and rethrown.
        /// </summary>
        public GattValue ReadValue()
        {
            MustBeConnected();
        
            try
            {
                return new GattValue(_gattCharacteristic.ReadValue());
            }
            catch (Exception e)
            {
                Logger.Error(e, "Exception in ReadValue : {0}", e.Message);
                // Rethrows the original exception with its original stack trace preserved. The
                // return below is never reached and only satisfies the compiler's rule that every
                // path returns a value.
                ExceptionDispatchInfo.Capture(e).Throw();
                return null;
            }
        }

        public async Task<GattValue> ReadValueAsync()
        {
            MustBeConnected();

            try
            {
                // The raw result is wrapped only after the await completes. ConfigureAwait(false)
                // lets the continuation run without returning to the caller's synchronization
                // context.
                return new GattValue(await _gattCharacteristic.ReadValueAsync().ConfigureAwait(false));
            }
            catch (Exception e)
            {
                Logger.Error(e, "Exception in ReadValueAsync : {0}", e.Message);
                ExceptionDispatchInfo.Capture(e).Throw();
                return null;
            }
        }

        /// <summary>
        /// The null check comes before MustBeConnected, so a null argument throws
        /// ArgumentNullException even when disconnected. This order holds for every write overload
        /// here.
        /// </summary>
        public void WriteValue(GattValue value)
        {
            if (value == null) { throw new ArgumentNullException(nameof(value)); }
            MustBeConnected();

            // Unlike ReadValue, this write runs through ActionLogHelper under the method's name
            // rather than a local try/catch.
            ActionLogHelper.ActionLogException(
                () => { _gattCharacteristic.WriteValue(value.Data); },
                nameof(WriteValue));
        }

        public void WriteValue(byte[] value)
        {
            if (value == null) { throw new ArgumentNullException(nameof(value)); }
            MustBeConnected();

            ActionLogHelper.ActionLogException(
                () => { _gattCharacteristic.WriteValue(value); },
                nameof(WriteValue));
        }

        public Task WriteValueAsync(GattValue value)
        {
            if (value == null) { throw new ArgumentNullException(nameof(value)); }
            MustBeConnected();

            // This method is not async: it returns the Task produced through ActionLogHelper
            // directly, so any fault surfaces when the caller awaits it.
            return ActionLogHelper.ActionLogException(
                () => _gattCharacteristic.WriteValueAsync(value.Data),
                nameof(WriteValueAsync));
        }

        public Task WriteValueAsync(byte[] value)
        {
            if (value == null) { throw new ArgumentNullException(nameof(value)); }
            MustBeConnected();

            return ActionLogHelper.ActionLogException(
                () => _gattCharacteristic.WriteValueAsync(value),
                nameof(WriteValueAsync));
        }

        /// <summary>
        /// Sends the bytes with the base write-without-response call. A synchronous failure is
        /// logged and rethrown with its stack trace intact.
        /// </summary>
        public void WriteValueWithoutResponse(byte[] value)
        {
            if (value == null) { throw new ArgumentNullException(nameof(value)); }
            MustBeConnected();
        
            try
            {
                _gattCharacteristic.WriteValueWithoutResponse(value);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Exception in WriteValueWithoutResponse : {0}", e.Message);
                ExceptionDispatchInfo.Capture(e).Throw();
            }
        }

        public void WriteValueWithoutResponse(GattValue value)
        {
            if (value == null) { throw new ArgumentNullException(nameof(value)); }
            MustBeConnected();
        
            try
            {
                _gattCharacteristic.WriteValueWithoutResponse(value.Data);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Exception in WriteValueWithoutResponse : {0}", e.Message);
                ExceptionDispatchInfo.Capture(e).Throw();
            }
        }

        public Task WriteValueWithoutResponseAsync(byte[] value)
        {
            if (value == null) { throw new ArgumentNullException(nameof(value)); }
            MustBeConnected();
        
            try
            {
                // This method is not async, so the catch sees only exceptions thrown while the
                // write is being started. A fault inside the returned task reaches the caller when
                // it awaits, without passing through this catch.
                return _gattCharacteristic.WriteValueWithoutResponseAsync(value);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Exception in WriteValueWithoutResponseAsync : {0}", e.Message);
                ExceptionDispatchInfo.Capture(e).Throw();
            
                // Never reached, because Throw always throws; it is present so every path of this
                // non-void method ends in a return or throw.
                throw;
            }
        }

        public Task WriteValueWithoutResponseAsync(GattValue value)
        {
            if (value == null) { throw new ArgumentNullException(nameof(value)); }
            MustBeConnected();
        
            try
            {
                return _gattCharacteristic.WriteValueWithoutResponseAsync(value.Data);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Exception in WriteValueWithoutResponseAsync : {0}", e.Message);
                ExceptionDispatchInfo.Capture(e).Throw();

                throw;
            }
        }

        /// <summary>
        /// Forwards the whole array to the base long-write call inside ActionLogHelper under the
        /// method's name.
        /// </summary>
        public void WriteLongValue(byte[] value)
        {
            if (value == null) { throw new ArgumentNullException(nameof(value)); }
            MustBeConnected();

            ActionLogHelper.ActionLogException(
                () => { _gattCharacteristic.WriteLongValue(value); },
                nameof(WriteLongValue));
        }

        public void WriteLongValue(GattValue value)
        {
            if (value == null) { throw new ArgumentNullException(nameof(value)); }
            MustBeConnected();

            ActionLogHelper.ActionLogException(
                () => { _gattCharacteristic.WriteLongValue(value.Data.ToArray()); },
                nameof(WriteLongValue));
        }

        /// <summary>
        /// Because this method is async and awaits the base call, the catch also sees faults raised
        /// by the awaited task, not only synchronous ones.
        /// </summary>
        public async Task WriteLongValueAsync(byte[] value)
        {
            if (value == null) { throw new ArgumentNullException(nameof(value)); }
            MustBeConnected();

            try
            {
                await _gattCharacteristic.WriteLongValueAsync(value).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Exception in WriteLongValueAsync : {0}", e.Message);
                ExceptionDispatchInfo.Capture(e).Throw();
                throw;
            }
        }

        public async Task WriteLongValueAsync(GattValue value)
        {
            if (value == null) { throw new ArgumentNullException(nameof(value)); }

            // No connection check here; the byte[] overload performs it after the array has been
            // built from value.Data.
            await WriteLongValueAsync(value.Data.ToArray()).ConfigureAwait(false);
        }

        /// <summary>
        /// Each base value event is adapted by CallbackMapper into NotificationEventArgs before the
        /// caller's callback runs. The callback is required even though a disconnected call would
        /// fail afterwards.
        /// </summary>
        public void EnableNotification(NotificationCallback callback)
        {
            if (callback == null) { throw new ArgumentNullException(nameof(callback)); }
            // The call is passed to LogApiCall before MustBeConnected, so it is logged even if the
            // connection check then throws.
            ApiLoggingHelpers.LogApiCall(Logger, $"EnableNotification({Uuid})");
            MustBeConnected();
        
            ActionLogHelper.ActionLogException(
                () =>
                {
                    // The second argument is true here and false in the WithoutCCCD variants; that
                    // flag is the only difference between each pair.
                    _gattCharacteristic.EnableNotification(a => CallbackMapper(a, callback),
                                                           true);
                },
                nameof(EnableNotification));
        }

        public async Task EnableNotificationAsync(NotificationCallback callback)
        {
            if (callback == null) { throw new ArgumentNullException(nameof(callback)); }
            ApiLoggingHelpers.LogApiCall(Logger, $"EnableNotificationAsync({Uuid})");
            MustBeConnected();

            await ActionLogHelper.ActionLogExceptionAsync(
                () =>
                {
                    return _gattCharacteristic.EnableNotificationAsync(a => CallbackMapper(a, callback),
                                                                       true);
                },
                nameof(EnableNotificationAsync))
                                 .ConfigureAwait(false);
        }

        /// <summary>
        /// Same as EnableNotification except for passing false to the base call. The logged text
        /// carries no UUID.
        /// </summary>
        public void EnableNotificationWithoutCCCD(NotificationCallback callback)
        {
            if (callback == null) { throw new ArgumentNullException(nameof(callback)); }
            ApiLoggingHelpers.LogApiCall(Logger, "EnableNotificationWithoutCCCD");
            MustBeConnected();
        
            ActionLogHelper.ActionLogException(
                () =>
                {
                    _gattCharacteristic.EnableNotification(a => CallbackMapper(a, callback),
                                                           false);
                },
                nameof(EnableNotificationWithoutCCCD));
        }

        public async Task EnableNotificationWithoutCCCDAsync(NotificationCallback callback)
        {
            if (callback == null) { throw new ArgumentNullException(nameof(callback)); }
            ApiLoggingHelpers.LogApiCall(Logger, "EnableNotificationWithoutCCCDAsync");
            MustBeConnected();

            await ActionLogHelper.ActionLogExceptionAsync(
                () =>
                {
                    return _gattCharacteristic.EnableNotificationAsync(a => CallbackMapper(a, callback),
                                                                       false);
                },
                nameof(EnableNotificationWithoutCCCDAsync))
                                 .ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike the enable methods, being disconnected is not an error here: the base call is
        /// skipped and the method returns normally.
        /// </summary>
        public void DisableNotification()
        {
            ApiLoggingHelpers.LogApiCall(Logger, $"DisableNotification({Uuid})");

            if (IsConnected)
            {
                ActionLogHelper.ActionLogException(() => { _gattCharacteristic.DisableNotification(); },
                                                   nameof(DisableNotification));
            }
        }

        /// <summary>
        /// Same skip rule as DisableNotification. When disconnected, the returned task completes
        /// without calling the base layer.
        /// </summary>
        public async Task DisableNotificationAsync()
        {
            ApiLoggingHelpers.LogApiCall(Logger, $"DisableNotificationAsync({Uuid})");

            if (IsConnected)
            {
                await ActionLogHelper.ActionLogExceptionAsync(
                    () =>
                    {
                        return _gattCharacteristic.DisableNotificationAsync();
                    },
                    nameof(DisableNotificationAsync))
                                     .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Each base value event is adapted by CallbackMapper into IndicationEventArgs, which also
        /// carries the acknowledgement member from the base event.
        /// </summary>
        public void EnableIndication(IndicationCallback callback)
        {
            if (callback == null) { throw new ArgumentNullException(nameof(callback)); }
            ApiLoggingHelpers.LogApiCall(Logger, $"EnableIndication({Uuid})");
            MustBeConnected();

            ActionLogHelper.ActionLogException(
                () =>
                {
                    _gattCharacteristic.EnableIndication(a => CallbackMapper(a, callback),
                                                         true);
                },
                nameof(EnableIndication));
        }

        public async Task EnableIndicationAsync(IndicationCallback callback)
        {
            if (callback == null) { throw new ArgumentNullException(nameof(callback)); }
            ApiLoggingHelpers.LogApiCall(Logger, $"EnableIndicationAsync({Uuid})");
            MustBeConnected();

            await ActionLogHelper.ActionLogExceptionAsync(
                () =>
                {
                    return _gattCharacteristic.EnableIndicationAsync(a => CallbackMapper(a, callback),
                                                                     true);
                },
                nameof(EnableIndicationAsync))
                                 .ConfigureAwait(false);
        }

        /// <summary>
        /// Same as EnableIndication except for passing false to the base call.
        /// </summary>
        public void EnableIndicationWithoutCCCD(IndicationCallback callback)
        {
            if (callback == null) { throw new ArgumentNullException(nameof(callback)); }
            ApiLoggingHelpers.LogApiCall(Logger, "EnableIndicationWithoutCCCD");
            MustBeConnected();

            ActionLogHelper.ActionLogException(
                () =>
                {
                    _gattCharacteristic.EnableIndication(a => CallbackMapper(a, callback),
                                                         false);
                },
                nameof(EnableIndicationWithoutCCCD));
        }

        public async Task EnableIndicationWithoutCCCDAsync(IndicationCallback callback)
        {
            if (callback == null) { throw new ArgumentNullException(nameof(callback)); }
            ApiLoggingHelpers.LogApiCall(Logger, "EnableIndicationWithoutCCCDAsync");
            MustBeConnected();

            await ActionLogHelper.ActionLogExceptionAsync(
                () =>
                {
                    return _gattCharacteristic.EnableIndicationAsync(a => CallbackMapper(a, callback),
                                                                     false);
                },
                nameof(EnableIndicationWithoutCCCDAsync))
                                 .ConfigureAwait(false);
        }

        /// <summary>
        /// As with DisableNotification, nothing is sent and no exception is raised when IsConnected
        /// is false.
        /// </summary>
        public void DisableIndication()
        {
            ApiLoggingHelpers.LogApiCall(Logger, $"DisableIndication({Uuid})");

            if (IsConnected)
            {
                ActionLogHelper.ActionLogException(() => { _gattCharacteristic.DisableIndication(); },
                                                   nameof(DisableIndication));
            }
        }

        public async Task DisableIndicationAsync()
        {
            ApiLoggingHelpers.LogApiCall(Logger, $"DisableIndicationAsync({Uuid})");

            if (IsConnected)
            {
                await ActionLogHelper.ActionLogExceptionAsync(
                    () =>
                    {
                        return _gattCharacteristic.DisableIndicationAsync();
                    },
                    nameof(DisableIndicationAsync))
                                     .ConfigureAwait(false);
            }
        }

        #endregion Communication Methods

        #region Basic Overrides

        /// <summary>
        /// Example: with _enableAllDescriptors false, a descriptor whose Uuid equals
        /// GattConsts.Uuids.CccdUuid returns false and is skipped, while any other returns true.
        /// With the flag true, every descriptor is kept.
        /// </summary>
        [SuppressMessage("Roslynator", "RCS1242:Do not pass non-read-only struct by read-only reference.", Justification = "Avoid copy and could have side-effects")]
        private bool DescriptorFilter(IBaseDescriptor descriptor)
        {
            // Filter out all CCCDs if not instructed to add them
            return _enableAllDescriptors || descriptor.Uuid != GattConsts.Uuids.CccdUuid;
        }

        /// <summary>
        /// This method is used to map an empty callback to an ServerValueEventArgs
        /// Used internally
        /// </summary>
        /// <param name="args"></param>
        /// <param name="callback"></param>
        private void CallbackMapper(ServerValueEventArgs args, NotificationCallback callback)
        {
            // The sender passed to the caller is this wrapper, not the base characteristic, and
            // the payload is an array built from args.Value.
            callback(new NotificationEventArgs(this, args.Value.ToArray()));
        }

        /// <summary>
        /// This method is used to map an empty callback to an ServerValueEventArgs
        /// Used internally
        /// </summary>
        /// <param name="args"></param>
        /// <param name="callback"></param>
        private void CallbackMapper(ServerValueEventArgs args, IndicationCallback callback)
        {
            // Forwards args.SignalIndicationAck unchanged, so the receiver of IndicationEventArgs
            // gets the base event's acknowledgement member.
            callback(new IndicationEventArgs(this, args.Value.ToArray(), args.SignalIndicationAck));
        }

        [ExcludeFromCodeCoverage]
        public override string ToString() => Uuid.ToString();

        /// <summary>
        /// Disposes the wrapped base characteristic only on explicit disposal; cached descriptor
        /// wrappers are not disposed here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _gattCharacteristic.Dispose();
            }

            base.Dispose(disposing);
        }

        #endregion Basic Overrides

        /// <summary>
        /// Two wrappers are equal when their base characteristics compare equal, so separate
        /// wrapper objects over the same base characteristic are equal. Any other ICharacteristic
        /// implementation is never equal.
        /// </summary>
        public bool Equals(ICharacteristic other) => other is Characteristic c && _gattCharacteristic.Equals(c._gattCharacteristic);

        public override bool Equals(object obj)
        {
            if (obj is null) { return false; }
            if (ReferenceEquals(this, obj)) { return true; }

            // The exact runtime-type match comes first, so the cast to ICharacteristic that
            // follows cannot fail.
            return obj.GetType() == GetType() && Equals((ICharacteristic)obj);
        }

        /// <summary>
        /// Hashes the same object Equals compares. Because FixupConnectionInternal replaces that
        /// object, the hash then follows the recreated characteristic.
        /// </summary>
        public override int GetHashCode() => _gattCharacteristic.GetHashCode();

        /// <summary>
        /// Inside this class, Equals(left, right) binds to the static object.Equals, which treats
        /// two nulls as equal and one null as unequal before calling the instance Equals(object).
        /// </summary>
        public static bool operator==(Characteristic left, Characteristic right) => Equals(left, right);

        public static bool operator!=(Characteristic left, Characteristic right) => !Equals(left, right);
    }

}
