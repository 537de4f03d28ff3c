/*
 * Receives an indication's value together with a way to acknowledge it.
 */
namespace Nibelung.Domain
{
    public delegate void IndicationCallback(IndicationEventArgs args);
}
