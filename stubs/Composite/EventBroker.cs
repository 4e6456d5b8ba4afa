// Stand-in for the host framework's event broker: hands out one event per event type, and one per event type and
// key, on which subscribers receive each published payload.
using System;
using System.Collections.Generic;

namespace Intel.Composite.Interface
{
    public interface IEventBroker
    {
        TEvent GetEvent<TEvent>() where TEvent : new();

        TEvent GetEventByDiscriminatorInstance<TEvent, TDiscriminator>(TDiscriminator discriminator) where TEvent : new();
    }

    /// <summary>Base class of the events the broker hands out.</summary>
    public abstract class BrokerEvent<TPayload>
    {
        private readonly List<Action<TPayload>> _subscribers = new List<Action<TPayload>>();

        public void Subscribe(Action<TPayload> action)
        {
            lock (_subscribers)
            {
                _subscribers.Add(action);
            }
        }

        public void Publish(TPayload payload)
        {
            Action<TPayload>[] subscribers;
            lock (_subscribers)
            {
                subscribers = _subscribers.ToArray();
            }
            foreach (Action<TPayload> subscriber in subscribers)
            {
                subscriber(payload);
            }
        }
    }

    public class EventBroker : IEventBroker
    {
        private readonly Dictionary<(Type, object), object> _events = new Dictionary<(Type, object), object>();

        public TEvent GetEvent<TEvent>() where TEvent : new()
        {
            return _GetEvent<TEvent>(null);
        }

        public TEvent GetEventByDiscriminatorInstance<TEvent, TDiscriminator>(TDiscriminator discriminator) where TEvent : new()
        {
            return _GetEvent<TEvent>(discriminator);
        }

        private TEvent _GetEvent<TEvent>(object discriminator) where TEvent : new()
        {
            lock (_events)
            {
                object evt;
                if (!_events.TryGetValue((typeof(TEvent), discriminator), out evt))
                {
                    evt = new TEvent();
                    _events[(typeof(TEvent), discriminator)] = evt;
                }
                return (TEvent)evt;
            }
        }
    }
}
