// Stand-in for the DeltaDNA analytics service (not available here; this is not the real SDK):
// events are kept in a list and printed, and there is no Engage server.
using System;
using System.Collections.Generic;

namespace DeltaDNA
{
    public class Singleton<T> where T : new()
    {
        private static T instance;
        public static T Instance { get { return instance ?? (instance = new T()); } }
    }

    public class GameEvent
    {
        public string Name { get; }
        public Dictionary<string, object> Parameters { get; } = new Dictionary<string, object>();

        public GameEvent(string name) { Name = name; }

        public GameEvent AddParam(string key, object value)
        {
            Parameters[key] = value;
            return this;
        }
    }

    public class Product
    {
        public Dictionary<string, object> Contents { get; } = new Dictionary<string, object>();

        public Product SetRealCurrency(string type, int amount)
        {
            Contents["realCurrency"] = type + " " + amount;
            return this;
        }

        public Product AddVirtualCurrency(string name, string type, int amount)
        {
            Contents["virtualCurrency:" + name] = type + " " + amount;
            return this;
        }

        public Product AddItem(string name, string type, int amount)
        {
            Contents["item:" + name] = type + " " + amount;
            return this;
        }
    }

    public class Engagement
    {
        public string DecisionPoint { get; }

        public Engagement(string decisionPoint) { DecisionPoint = decisionPoint; }
    }

    public class DDNA : Singleton<DDNA>
    {
        public List<GameEvent> RecordedEvents { get; } = new List<GameEvent>();

        public void RecordEvent(GameEvent gameEvent)
        {
            RecordedEvents.Add(gameEvent);
            Console.WriteLine("[event] " + gameEvent.Name);
        }

        // No Engage server answers, so the engagement comes back as it was asked.
        public void RequestEngagement(Engagement engagement, Action<Engagement> onCompleted, Action<Exception> onError)
        {
            onCompleted(engagement);
        }
    }
}
