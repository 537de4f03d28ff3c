/*
 * Receives a notified value together with the characteristic wrapper.
 */
namespace Nibelung.Domain
{
    public delegate void NotificationCallback(NotificationEventArgs args);
}
