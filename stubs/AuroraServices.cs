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

    internal static class StreamTables
    {
        public static readonly object Sync = new object();
        public static readonly Dictionary<string, StreamServer> Servers = new Dictionary<string, StreamServer>();
        public static readonly List<StreamSub> Subs = new List<StreamSub>();
        public static readonly List<StreamBroadcastSub> BroadcastSubs = new List<StreamBroadcastSub>();
        public static readonly Logger Log = new Logger("StreamService");
    }

    public class StreamServer
    {
        private readonly Dictionary<string, (IStreamParser Request, IStreamParser Reply)> _Parsers = new Dictionary<string, (IStreamParser Request, IStreamParser Reply)>();
        private Func<string, string, string, object, object> _Listener;

        public StreamServer(string name)
        {
            Name = name;
        }

        internal string Name { get; }
        public bool IsActivated { get; private set; }

        public int Activate()
        {
            lock (StreamTables.Sync)
            {
                if (StreamTables.Servers.TryGetValue(Name, out var other) && other != this)
                {
                    return -1;
                }
                StreamTables.Servers[Name] = this;
                IsActivated = true;
                return 0;
            }
        }

        public void AddParser(string messageId, object requestParser, object replyParser)
        {
            lock (StreamTables.Sync)
            {
                _Parsers[messageId] = (requestParser as IStreamParser, replyParser as IStreamParser);
            }
        }

        public void SetListener(Func<string, string, string, object, object> listener)
        {
            lock (StreamTables.Sync)
            {
                _Listener = listener;
            }
        }

        internal bool TryGetHandler(string messageId, out IStreamParser request, out IStreamParser reply, out Func<string, string, string, object, object> listener)
        {
            request = null;
            reply = null;
            listener = _Listener;
            if (!_Parsers.TryGetValue(messageId, out var parsers))
            {
                return false;
            }
            request = parsers.Request;
            reply = parsers.Reply;
            return request != null && reply != null && listener != null;
        }
    }

    public class StreamClient
    {
        private readonly Dictionary<string, (IStreamParser Request, IStreamParser Reply)> _Parsers = new Dictionary<string, (IStreamParser Request, IStreamParser Reply)>();

        public StreamClient(string name)
        {
            Name = name;
        }

        internal string Name { get; }
        public bool IsActivated { get; private set; }

        public int Activate()
        {
            IsActivated = true;
            return 0;
        }

        public void AddParser(string messageId, object requestParser, object replyParser)
        {
            lock (StreamTables.Sync)
            {
                _Parsers[messageId] = (requestParser as IStreamParser, replyParser as IStreamParser);
            }
        }

        public object RequestNReply(object request, string messageId)
        {
            IStreamParser clientRequest, clientReply, serverRequest, serverReply;
            Func<string, string, string, object, object> listener;
            lock (StreamTables.Sync)
            {
                if (!IsActivated || messageId == null)
                {
                    return null;
                }
                if (!StreamTables.Servers.TryGetValue(Name, out var server) || !server.IsActivated)
                {
                    return null;
                }
                if (!_Parsers.TryGetValue(messageId, out var parsers) || parsers.Request == null || parsers.Reply == null)
                {
                    return null;
                }
                if (!server.TryGetHandler(messageId, out serverRequest, out serverReply, out listener))
                {
                    return null;
                }
                clientRequest = parsers.Request;
                clientReply = parsers.Reply;
            }

            try
            {
                object data = serverRequest.FromText(clientRequest.ToText(request));
                object reply = listener(Name, messageId, messageId, data);
                if (reply == null)
                {
                    return null;
                }
                return clientReply.FromText(serverReply.ToText(reply));
            }
            catch (Exception ex)
            {
                StreamTables.Log.E($"{Name}/{messageId}: {ex.Message}", nameof(RequestNReply));
                return null;
            }
        }
    }

    public class StreamPub
    {
        private readonly Dictionary<string, IStreamParser> _Parsers = new Dictionary<string, IStreamParser>();

        public StreamPub(string name)
        {
            Name = name;
        }

        internal string Name { get; }
        public bool IsActivated { get; private set; }

        public int Activate()
        {
            IsActivated = true;
            return 0;
        }

        public void AddParser(string topic, object parser)
        {
            lock (StreamTables.Sync)
            {
                _Parsers[topic] = parser as IStreamParser;
            }
        }

        public bool Publish(object data, string topic)
        {
            IStreamParser parser;
            List<(IStreamParser Parser, Action<string, string, object> Listener)> targets;
            lock (StreamTables.Sync)
            {
                if (!IsActivated || topic == null || !_Parsers.TryGetValue(topic, out parser) || parser == null)
                {
                    return false;
                }
                targets = new List<(IStreamParser Parser, Action<string, string, object> Listener)>();
                foreach (var sub in StreamTables.Subs.Where(s => s.Name == Name && s.Matches(topic)))
                {
                    if (sub.TryGetHandler(topic, out var subParser, out var listener))
                    {
                        targets.Add((subParser, listener));
                    }
                }
            }

            string text = parser.ToText(data);
            foreach (var target in targets)
            {
                try
                {
                    target.Listener(Name, topic, target.Parser.FromText(text));
                }
                catch (Exception ex)
                {
                    StreamTables.Log.E($"{Name}/{topic}: {ex.Message}", nameof(Publish));
                }
            }
            return true;
        }
    }

    public class StreamSub
    {
        private readonly Dictionary<string, IStreamParser> _Parsers = new Dictionary<string, IStreamParser>();
        private readonly string _TopicFilter;
        private Action<string, string, object> _Listener;

        public StreamSub(string name, string topicFilter)
        {
            Name = name;
            _TopicFilter = topicFilter;
        }

        internal string Name { get; }
        public bool IsActivated { get; private set; }

        public int Activate()
        {
            lock (StreamTables.Sync)
            {
                if (!StreamTables.Subs.Contains(this))
                {
                    StreamTables.Subs.Add(this);
                }
                IsActivated = true;
                return 0;
            }
        }

        public void AddParser(string topic, object parser)
        {
            lock (StreamTables.Sync)
            {
                _Parsers[topic] = parser as IStreamParser;
            }
        }

        public void SetListener(Action<string, string, object> listener)
        {
            lock (StreamTables.Sync)
            {
                _Listener = listener;
            }
        }

        internal bool Matches(string topic)
        {
            return IsActivated && (_TopicFilter == "#" || _TopicFilter == topic);
        }

        internal bool TryGetHandler(string topic, out IStreamParser parser, out Action<string, string, object> listener)
        {
            listener = _Listener;
            return _Parsers.TryGetValue(topic, out parser) && parser != null && listener != null;
        }
    }

    public class StreamBroadcastPub
    {
        private const string From = "Broadcast";
        private readonly Dictionary<string, IStreamParser> _Parsers = new Dictionary<string, IStreamParser>();

        public bool IsActivated { get; private set; }

        public int Activate()
        {
            IsActivated = true;
            return 0;
        }

        public void AddParser(string topic, object parser)
        {
            lock (StreamTables.Sync)
            {
                _Parsers[topic] = parser as IStreamParser;
            }
        }

        public bool Publish(object data, string topic)
        {
            IStreamParser parser;
            List<(IStreamParser Parser, Action<string, string, string, object> Listener)> targets;
            lock (StreamTables.Sync)
            {
                if (!IsActivated || topic == null || !_Parsers.TryGetValue(topic, out parser) || parser == null)
                {
                    return false;
                }
                targets = new List<(IStreamParser Parser, Action<string, string, string, object> Listener)>();
                foreach (var sub in StreamTables.BroadcastSubs.Where(s => s.IsActivated))
                {
                    if (sub.TryGetHandler(topic, out var subParser, out var listener))
                    {
                        targets.Add((subParser, listener));
                    }
                }
            }

            string text = parser.ToText(data);
            foreach (var target in targets)
            {
                try
                {
                    target.Listener(From, "", topic, target.Parser.FromText(text));
                }
                catch (Exception ex)
                {
                    StreamTables.Log.E($"{From}/{topic}: {ex.Message}", nameof(Publish));
                }
            }
            return true;
        }
    }

    public class StreamBroadcastSub
    {
        private readonly Dictionary<string, IStreamParser> _Parsers = new Dictionary<string, IStreamParser>();
        private Action<string, string, string, object> _Listener;

        public bool IsActivated { get; private set; }

        public int Activate()
        {
            lock (StreamTables.Sync)
            {
                if (!StreamTables.BroadcastSubs.Contains(this))
                {
                    StreamTables.BroadcastSubs.Add(this);
                }
                IsActivated = true;
                return 0;
            }
        }

        public void AddParser(string topic, object parser)
        {
            lock (StreamTables.Sync)
            {
                _Parsers[topic] = parser as IStreamParser;
            }
        }

        public void SetListener(Action<string, string, string, object> listener)
        {
            lock (StreamTables.Sync)
            {
                _Listener = listener;
            }
        }

        internal bool TryGetHandler(string topic, out IStreamParser parser, out Action<string, string, string, object> listener)
        {
            listener = _Listener;
            return _Parsers.TryGetValue(topic, out parser) && parser != null && listener != null;
        }
    }

    public class StreamNumberParser<T> : IStreamParser
    {
        string IStreamParser.ToText(object value)
        {
            object number = Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            if (number is double || number is float)
            {
                return ((IFormattable)number).ToString("R", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(number, CultureInfo.InvariantCulture);
        }

        object IStreamParser.FromText(string text)
        {
            if (typeof(T) == typeof(double) || typeof(T) == typeof(float))
            {
                double parsed = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                return Convert.ChangeType(parsed, typeof(T), CultureInfo.InvariantCulture);
            }
            if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal exact))
            {
                return Convert.ChangeType(exact, typeof(T), CultureInfo.InvariantCulture);
            }
            return Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public class StreamJsonParser<T> : IStreamParser
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };

        string IStreamParser.ToText(object value)
        {
            return JsonConvert.SerializeObject(value, Settings);
        }

        object IStreamParser.FromText(string text)
        {
            return JsonConvert.DeserializeObject<T>(text, Settings);
        }
    }

    public class StreamStringParser : IStreamParser
    {
        string IStreamParser.ToText(object value)
        {
            return value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        object IStreamParser.FromText(string text)
        {
            return text;
        }
    }

    public class StreamServerConfig { }
    public class StreamClientConfig { }
    public class StreamPubConfig { }
    public class StreamSubConfig { }
    public class StreamBroadcastPubConfig { }
    public class StreamBroadcastSubConfig { }
}
