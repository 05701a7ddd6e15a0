/*
 * Root type for every event that the aggregator can publish.
 */
namespace Garvovex.Connectors.SDK.Common.Utilities.EventAggregator.Events
{
    public class EventBase
    {
    }
}
