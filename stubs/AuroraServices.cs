// Working in-process replacement of the host's stream services (Aurora.Api.Services): endpoints meet by name in static tables.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace Aurora.Api.Services
{
    public interface IServiceRegistry
    {
        void Register(string name, Func<object> ctor, object config);
    }

    internal interface IStreamParser
    {
        string ToText(object value);
        object FromText(string text);
    }

    // An endpoint's parsers per message id or topic, and its listener.
    internal class StreamRoutes<TListener> where TListener : class
    {
        readonly Dictionary<string, IStreamParser[]> _Parsers = new Dictionary<string, IStreamParser[]>();
        public TListener Listener;

        public void Add(string id, params object[] parsers)
        {
            lock (StreamTables.Sync) _Parsers[id] = parsers.Select(p => p as IStreamParser).ToArray();
        }

        public IStreamParser[] For(string id) =>
            id != null && _Parsers.TryGetValue(id, out var parsers) && parsers.All(p => p != null) ? parsers : null;
    }

    internal static class StreamTables
    {
        public static readonly object Sync = new object();
        public static readonly Dictionary<string, StreamServer> Servers = new Dictionary<string, StreamServer>();
        public static readonly List<StreamSub> Subs = new List<StreamSub>();
        public static readonly List<StreamBroadcastSub> BroadcastSubs = new List<StreamBroadcastSub>();
        public static readonly Logger Log = new Logger("StreamService");

        // Hands the data through the publisher's parser, as text, to each subscriber with a parser for the topic and a listener.
        public static bool Publish<TListener>(bool activated, IStreamParser[] parser, string topic, object data,
            Func<IEnumerable<StreamRoutes<TListener>>> subscribers, Action<TListener, object> deliver) where TListener : class
        {
            if (!activated || parser == null) return false;
            List<(IStreamParser Parser, TListener Listener)> targets;
            lock (Sync) targets = subscribers().Where(s => s.For(topic) != null && s.Listener != null).Select(s => (s.For(topic)[0], s.Listener)).ToList();
            var text = parser[0].ToText(data);
            foreach (var (subParser, listener) in targets)
            {
                try { deliver(listener, subParser.FromText(text)); }
                catch (Exception e) { Log.E($"{topic}: {e.Message}", nameof(Publish)); }
            }
            return true;
        }
    }

    public class StreamServer
    {
        internal readonly string Name;
        internal readonly StreamRoutes<Func<string, string, string, object, object>> Routes = new StreamRoutes<Func<string, string, string, object, object>>();

        public StreamServer(string name) => Name = name;

        public bool IsActivated { get; private set; }

        // Fails (-1) while another server holds the name.
        public int Activate()
        {
            lock (StreamTables.Sync)
            {
                if (StreamTables.Servers.TryGetValue(Name, out var other) && other != this) return -1;
                StreamTables.Servers[Name] = this;
                IsActivated = true;
                return 0;
            }
        }

        public void AddParser(string messageId, object requestParser, object replyParser) => Routes.Add(messageId, requestParser, replyParser);

        public void SetListener(Func<string, string, string, object, object> listener) => Routes.Listener = listener;
    }

    public class StreamClient
    {
        readonly string _Name;
        readonly StreamRoutes<object> _Routes = new StreamRoutes<object>();

        public StreamClient(string name) => _Name = name;

        public bool IsActivated { get; private set; }

        public int Activate()
        {
            IsActivated = true;
            return 0;
        }

        public void AddParser(string messageId, object requestParser, object replyParser) => _Routes.Add(messageId, requestParser, replyParser);

        // The request goes as text to the server of the same name; its reply comes back the same way.
        public object RequestNReply(object request, string messageId)
        {
            IStreamParser[] mine, theirs;
            StreamServer server;
            lock (StreamTables.Sync)
            {
                if (!IsActivated || !StreamTables.Servers.TryGetValue(_Name, out server) || !server.IsActivated) return null;
                mine = _Routes.For(messageId);
                theirs = server.Routes.For(messageId);
            }
            if (mine == null || theirs == null || server.Routes.Listener == null) return null;
            try
            {
                var reply = server.Routes.Listener(_Name, messageId, messageId, theirs[0].FromText(mine[0].ToText(request)));
                return reply == null ? null : mine[1].FromText(theirs[1].ToText(reply));
            }
            catch (Exception e)
            {
                StreamTables.Log.E($"{_Name}/{messageId}: {e.Message}", nameof(RequestNReply));
                return null;
            }
        }
    }

    public class StreamPub
    {
        readonly string _Name;
        readonly StreamRoutes<object> _Routes = new StreamRoutes<object>();

        public StreamPub(string name) => _Name = name;

        public bool IsActivated { get; private set; }

        public int Activate()
        {
            IsActivated = true;
            return 0;
        }

        public void AddParser(string topic, object parser) => _Routes.Add(topic, parser);

        public bool Publish(object data, string topic) =>
            StreamTables.Publish(IsActivated, _Routes.For(topic), topic, data,
                () => StreamTables.Subs.Where(s => s.IsActivated && s.Name == _Name && (s.TopicFilter == "#" || s.TopicFilter == topic)).Select(s => s.Routes),
                (listener, value) => listener(_Name, topic, value));
    }

    public class StreamSub
    {
        internal readonly string Name;
        internal readonly string TopicFilter;
        internal readonly StreamRoutes<Action<string, string, object>> Routes = new StreamRoutes<Action<string, string, object>>();

        public StreamSub(string name, string topicFilter)
        {
            Name = name;
            TopicFilter = topicFilter;
        }

        public bool IsActivated { get; private set; }

        public int Activate()
        {
            lock (StreamTables.Sync)
            {
                if (!StreamTables.Subs.Contains(this)) StreamTables.Subs.Add(this);
                IsActivated = true;
                return 0;
            }
        }

        public void AddParser(string topic, object parser) => Routes.Add(topic, parser);

        public void SetListener(Action<string, string, object> listener) => Routes.Listener = listener;
    }

    public class StreamBroadcastPub
    {
        readonly StreamRoutes<object> _Routes = new StreamRoutes<object>();

        public bool IsActivated { get; private set; }

        public int Activate()
        {
            IsActivated = true;
            return 0;
        }

        public void AddParser(string topic, object parser) => _Routes.Add(topic, parser);

        public bool Publish(object data, string topic) =>
            StreamTables.Publish(IsActivated, _Routes.For(topic), topic, data,
                () => StreamTables.BroadcastSubs.Where(s => s.IsActivated).Select(s => s.Routes),
                (listener, value) => listener("Broadcast", "", topic, value));
    }

    public class StreamBroadcastSub
    {
        internal readonly StreamRoutes<Action<string, string, string, object>> Routes = new StreamRoutes<Action<string, string, string, object>>();

        public bool IsActivated { get; private set; }

        public int Activate()
        {
            lock (StreamTables.Sync)
            {
                if (!StreamTables.BroadcastSubs.Contains(this)) StreamTables.BroadcastSubs.Add(this);
                IsActivated = true;
                return 0;
            }
        }

        public void AddParser(string topic, object parser) => Routes.Add(topic, parser);

        public void SetListener(Action<string, string, string, object> listener) => Routes.Listener = listener;
    }

    public class StreamNumberParser<T> : IStreamParser
    {
        string IStreamParser.ToText(object value) =>
            Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture);

        object IStreamParser.FromText(string text) =>
            Convert.ChangeType(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture), typeof(T), CultureInfo.InvariantCulture);
    }

    public class StreamJsonParser<T> : IStreamParser
    {
        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };

        string IStreamParser.ToText(object value) => JsonConvert.SerializeObject(value, Settings);

        object IStreamParser.FromText(string text) => JsonConvert.DeserializeObject<T>(text, Settings);
    }

    public class StreamStringParser : IStreamParser
    {
        string IStreamParser.ToText(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        object IStreamParser.FromText(string text) => text;
    }

    public class StreamServerConfig { }
    public class StreamClientConfig { }
    public class StreamPubConfig { }
    public class StreamSubConfig { }
    public class StreamBroadcastPubConfig { }
    public class StreamBroadcastSubConfig { }
}
