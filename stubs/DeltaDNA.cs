// Stand-in for the DeltaDNA analytics service (not available here; this is not the real SDK):
// events are printed, and there is no Engage server.
using System;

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

        public GameEvent(string name) { Name = name; }

        public GameEvent AddParam(string key, object value) { return this; }
    }

    public class Product
    {
        public Product SetRealCurrency(string type, int amount) { return this; }

        public Product AddVirtualCurrency(string name, string type, int amount) { return this; }

        public Product AddItem(string name, string type, int amount) { return this; }
    }

    public class Engagement
    {
        public Engagement(string decisionPoint) { }
    }

    public class DDNA : Singleton<DDNA>
    {
        public void RecordEvent(GameEvent gameEvent)
        {
            Console.WriteLine("[event] " + gameEvent.Name);
        }

        // No Engage server answers, so the engagement comes back as it was asked.
        public void RequestEngagement(Engagement engagement, Action<Engagement> onCompleted, Action<Exception> onError)
        {
            onCompleted(engagement);
        }
    }
}
