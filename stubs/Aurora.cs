// Plain stand-in for the host framework Aurora (Aurora, Aurora.Api, Aurora.Api.Manager, Aurora.Framework.Alarm), except its sequence engine, environment, registries, settings, events and alarm service, which really work.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Aurora.Api;
using Aurora.Api.Manager;
using Aurora.Framework.Alarm;
using CoreUnit.Control.UserControl.Canvas;
using CoreUnit.Scanner.UserControl.ScannerCanvas;
using WeldingCommon.Data;

namespace Aurora
{
    public static class ApplicationExt
    {
        public static bool IsSimulation;

        public static IAuroraEnvironment AuroraEnv(System.Windows.Application app) => AuroraEnvironment.Current;
    }

    // The host's environment: one object, made by the host (here the example and the tests) before the plug-in is loaded.
    public class AuroraEnvironment : IAuroraEnvironment
    {
        public static AuroraEnvironment Current { get; private set; }

        readonly SettingStore _Settings = new SettingStore();
        readonly DeviceStore _Devices = new DeviceStore();
        readonly ServiceStore _Services = new ServiceStore();
        readonly SequenceStore _Sequences;
        readonly EventBus _Events = new EventBus();
        readonly AlarmService _Alarms;
        readonly RecipeManager _Recipes;
        readonly ViewManager _Views = new ViewManager();
        readonly Logger Log = new Logger("AuroraHost");

        public AuroraEnvironment()
        {
            _Sequences = new SequenceStore(this);
            _Alarms = new AlarmService(this);
            _Recipes = new RecipeManager(_Events);
            Current = this;
        }

        public IEquipmentSetup Setup { get; set; }
        public Dictionary<string, IModelItem> Models { get; } = new Dictionary<string, IModelItem>();
        public Dictionary<string, object> RecipeTypes { get; } = new Dictionary<string, object>();

        public ISettingEntry SettingEntry => _Settings;
        public IRecipeManager RecipeManager => _Recipes;
        public IDeviceManager DeviceManager => _Devices;
        public ISequenceEntry SequenceEntry => _Sequences;
        public IEventObservable EventObservable => _Events;
        public IEventPublisher EventPublisher => _Events;
        public IAlarmService AlarmService => _Alarms;
        public IViewManager ViewManager => _Views;
        public IServiceManager Services => _Services;
        public IDeviceRegistry DeviceRegistry => _Devices;
        public Aurora.Api.Services.IServiceRegistry ServiceRegistry => _Services;

        public void RegisterSetting(string id, object setting, object editor) => _Settings.Save(id, setting, "Register");
        public void RegisterModel(string id, IModelItem model, ModelItemEditorFactory editorFactory) => Models[id] = model;
        public void RegisterRecipe(string id, object recipe, Func<string, object, object> editorFactory) => RecipeTypes[id] = recipe;
        public void RegisterSequence(string id, SequenceBuilder builder) => _Sequences.Register(id, builder);

        // Activates every registered device, then tells the loaded setup, as the host does.
        public Task ActivateDevices()
        {
            foreach (var name in _Devices.Names)
            {
                _Devices[name].IsActivated = true;
                Log.I($"Device activated: {name}", nameof(ActivateDevices));
                Setup?.OnPostDeviceActivated(name);
            }
            return Task.CompletedTask;
        }
    }

    class SettingStore : ISettingEntry
    {
        readonly ConcurrentDictionary<string, object> _Items = new ConcurrentDictionary<string, object>();

        public object this[string key] => _Items.TryGetValue(key, out var value) ? value : null;

        public void Save(string key, object setting, string caller) => _Items[key] = setting;
    }

    class DeviceStore : IDeviceManager, IDeviceRegistry
    {
        readonly Dictionary<string, Func<object>> _Ctors = new Dictionary<string, Func<object>>();
        readonly Dictionary<string, IDevice> _Made = new Dictionary<string, IDevice>();

        public IEnumerable<string> Names { get { lock (_Ctors) return _Ctors.Keys.ToList(); } }

        public IDevice this[string id]
        {
            get
            {
                lock (_Ctors)
                {
                    if (_Made.TryGetValue(id, out var device)) return device;
                    if (!_Ctors.TryGetValue(id, out var ctor)) return null;
                    return _Made[id] = (IDevice)ctor();
                }
            }
        }

        public void Register(string name, Func<object> ctor, object config, Func<object, object> ctrlFn = null)
        {
            lock (_Ctors) _Ctors[name] = ctor;
        }
    }

    class ServiceStore : IServiceManager, Aurora.Api.Services.IServiceRegistry
    {
        readonly Dictionary<string, Func<object>> _Ctors = new Dictionary<string, Func<object>>();
        readonly Dictionary<string, object> _Made = new Dictionary<string, object>();

        public object this[string id]
        {
            get
            {
                lock (_Ctors)
                {
                    if (_Made.TryGetValue(id, out var service)) return service;
                    return _Ctors.TryGetValue(id, out var ctor) ? _Made[id] = ctor() : null;
                }
            }
        }

        // Registering a name again replaces its service: the next look-up makes a new one.
        public void Register(string name, Func<object> ctor, object config)
        {
            lock (_Ctors)
            {
                _Ctors[name] = ctor;
                _Made.Remove(name);
            }
        }
    }

    class SequenceStore : ISequenceEntry
    {
        readonly AuroraEnvironment _Env;
        readonly ConcurrentDictionary<string, ISequence> _Items = new ConcurrentDictionary<string, ISequence>();

        public SequenceStore(AuroraEnvironment env) => _Env = env;

        public ISequence this[string id] => _Items.TryGetValue(id, out var sequence) ? sequence : null;

        public void Register(string id, SequenceBuilder builder) => _Items[id] = new Sequence(id, builder, _Env);
    }

    class EventBus : IEventObservable, IEventPublisher
    {
        readonly ConcurrentDictionary<string, Subject<EventMessage>> _Subjects = new ConcurrentDictionary<string, Subject<EventMessage>>();

        Subject<EventMessage> Of(string name) => _Subjects.GetOrAdd(name, _ => new Subject<EventMessage>());

        public IObservable<EventMessage> AsObservable(string eventName) => Of(eventName).AsObservable();

        public void Publish(EventMessage message) => Of(message.Name).OnNext(message);
    }

    public class AlarmService : IAlarmService
    {
        readonly AuroraEnvironment _Env;
        readonly ConcurrentDictionary<int, AlarmDescription> _Descriptions = new ConcurrentDictionary<int, AlarmDescription>();
        readonly HashSet<int> _Set = new HashSet<int>();
        readonly Logger Log = new Logger("AlarmService");

        internal AlarmService(AuroraEnvironment env) => _Env = env;

        public AlarmDescription GetAlarmDescription(int code) => _Descriptions.GetOrAdd(code, _ => new AlarmDescription { Level = AlarmLevel.Warning });

        public bool IsSet(int code) { lock (_Set) return _Set.Contains(code); }

        public int[] SetAlarms() { lock (_Set) return _Set.ToArray(); }

        public void SetAlarm(int code, bool set)
        {
            if (set) Raise(code, GetAlarmDescription(code).Level == AlarmLevel.Critical);
            else Reset(code);
        }

        internal void Raise(int code, bool isHeavy, string text = null)
        {
            var description = GetAlarmDescription(code);
            description.Level = isHeavy ? AlarmLevel.Critical : AlarmLevel.Warning;
            if (text != null) description.Text = text;
            lock (_Set)
            {
                if (!_Set.Add(code)) return;
            }
            Log.W($"Alarm set: {code} ({description.Level}) {description.Text}", nameof(Raise));
            _Env.EventPublisher.Publish(new EventMessage("AlarmService", "SYS_ALARM_SET_ALARM", code));
            _Env.Setup?.OnSetAlarm(code, isHeavy);
        }

        internal void Reset(int code)
        {
            lock (_Set)
            {
                if (!_Set.Remove(code)) return;
            }
            _Env.EventPublisher.Publish(new EventMessage("AlarmService", "SYS_ALARM_RESET_ALARM", code));
        }

        internal void ResetAll()
        {
            lock (_Set) _Set.Clear();
            _Env.EventPublisher.Publish(new EventMessage("AlarmService", "SYS_ALARM_RESET_ALL_ALARM"));
        }
    }

    // The host's recipe manager: recipes with their id, name, three scanner parameters and drawing layers.
    public class RecipeManager : IRecipeManager
    {
        internal class Recipe
        {
            public int Id;
            public string Name;
            public List<ScannerParam> ScanParams;
            public List<ICanvasLayer> Layers;
        }

        readonly List<Recipe> _Recipes = new List<Recipe>();
        readonly IEventPublisher _Events;
        Recipe _Activated;

        internal RecipeManager(IEventPublisher events) => _Events = events;

        internal WeldingCommon.RMS.RecipeChangeHandler ChangeHandler { get; } = new WeldingCommon.RMS.RecipeChangeHandler();

        public void AddRecipe(int id, string name, List<ScannerParam> scanParams, List<ICanvasLayer> layers)
        {
            lock (_Recipes) _Recipes.Add(new Recipe { Id = id, Name = name, ScanParams = scanParams, Layers = layers });
        }

        internal Recipe Find(string name) { lock (_Recipes) return _Recipes.FirstOrDefault(r => r.Name == name); }

        internal Recipe Activated => _Activated;

        internal static RecipeInfo Snapshot(Recipe recipe) => recipe == null ? null : new RecipeInfo
        {
            Id = recipe.Id,
            Name = recipe.Name,
            ReadOnlyScanParams = recipe.ScanParams.Select(WeldingCommon.Utils.RecipeHelper.Copy).ToList(),
        };

        public RecipeInfo ActivatedRecipe() => Snapshot(_Activated);

        public IEnumerable<RecipeInfo> Recipes() { lock (_Recipes) return _Recipes.Select(Snapshot).ToList(); }

        public void ActivateRecipe(int id, string reason)
        {
            lock (_Recipes) _Activated = _Recipes.FirstOrDefault(r => r.Id == id) ?? _Activated;
            _Events.Publish(new EventMessage("RecipeManager", ConstCommands.EventChangeRecipeInfo, ActivatedRecipe()));
        }
    }

    public class ViewManager : IViewManager
    {
        public List<object> Menus { get; } = new List<object>(); // of MainMenu, a WPF type that must not load off Windows
        readonly Logger Log = new Logger("ViewManager");

        public void RegisterMainMenu(Aurora.View.MainMenu menu) => Menus.Add(menu);
        public void ChangeMenu(string mainMenu, string subMenu) => Log.I($"Menu {mainMenu}/{subMenu}", nameof(ChangeMenu));
        public void MainMenuEnable(bool enable, string mainMenu) => Log.I($"Menu {mainMenu} enabled: {enable}", nameof(MainMenuEnable));
        public void MainMenuAllEnable(bool enable) => Log.I($"All menus enabled: {enable}", nameof(MainMenuAllEnable));
    }

    // One registered sequence: runs its builder's flow on its own thread.
    class Sequence : ISequence
    {
        readonly string _Id;
        readonly SequenceBuilder _Builder;
        readonly AuroraEnvironment _Env;
        readonly object _Lock = new object();
        SequenceContext _Context;

        public Sequence(string id, SequenceBuilder builder, AuroraEnvironment env)
        {
            _Id = id;
            _Builder = builder;
            _Env = env;
        }

        public SequenceRunState RunState { get; private set; }

        public void Start(object param = null, Action<SequenceActionResult> onCompleted = null, bool flag = false)
        {
            lock (_Lock)
            {
                if (RunState == SequenceRunState.Running) return;
                RunState = SequenceRunState.Running;
                _Context = new SequenceContext(_Env);
            }
            var context = _Context;
            new Thread(() =>
            {
                var result = SequenceRunner.Run(_Builder, context, new SequenceActionResult { Param = param });
                RunState = SequenceRunState.Idle;
                onCompleted?.Invoke(result);
            })
            { IsBackground = true, Name = _Id }.Start();
        }

        public void Stop()
        {
            var context = _Context;
            if (context != null) context.Stopped = true;
        }
    }

    // The engine: walks a builder's nodes from Init to Final.
    static class SequenceRunner
    {
        enum Ending { Final, Failed, Stopped, Joined }

        struct Outcome
        {
            public Ending Ending;
            public string Node;
            public SequenceActionResult Result;
        }

        static readonly Logger Log = new Logger("SequenceEngine");

        // Runs a whole flow; the final result, or null when it failed or was stopped.
        public static SequenceActionResult Run(SequenceBuilder builder, SequenceContext context, SequenceActionResult start)
        {
            var queues = builder.QueueOf.ToDictionary(pair => pair.Key, pair => new EventQueue(builder, context, pair.Value));
            context.Post = (eventName, message) =>
            {
                if (queues.TryGetValue(eventName, out var queue)) queue.Post(message);
                else Log.W($"No event queue listens for {eventName}", "Post");
            };
            Outcome outcome;
            try
            {
                outcome = Walk(builder, context, builder.Next(SequenceBuilder.INIT), start, false);
            }
            finally
            {
                foreach (var queue in queues.Values) queue.Finish();
            }

            switch (outcome.Ending)
            {
                case Ending.Failed:
                    Log.E($"Sequence failed at [{outcome.Node}]", nameof(Run));
                    builder.ForceErrorHandler?.Invoke(context, outcome.Node);
                    return null;
                case Ending.Stopped:
                    builder.StoppedHandler?.Invoke(context);
                    return null;
                default:
                    return outcome.Result;
            }
        }

        static Outcome Walk(SequenceBuilder builder, SequenceContext context, string id, SequenceActionResult result, bool untilJoin)
        {
            while (true)
            {
                if (id == null || id == SequenceBuilder.FINAL || id == SequenceBuilder.FLOW_FINAL)
                    return new Outcome { Ending = Ending.Final, Result = result };
                if (context.Stopped)
                    return new Outcome { Ending = Ending.Stopped, Node = id, Result = result };

                var node = builder.Nodes[id];
                var failed = new Outcome { Ending = Ending.Failed, Node = id, Result = result };
                try
                {
                    switch (node.Kind)
                    {
                        case NodeKind.Action:
                            result = node.Action(context, id, result);
                            if (result == null) return failed;
                            id = builder.Next(id);
                            break;

                        case NodeKind.Decision:
                            var branches = builder.Successors(id);
                            var chosen = node.Decision(context, id, branches, result);
                            if (chosen == null || (chosen != SequenceBuilder.FINAL && !branches.Contains(chosen))) return failed;
                            id = chosen;
                            break;

                        case NodeKind.Subsequence:
                            var child = new SequenceContext(context);
                            var childResult = Run(node.Child, child, new SequenceActionResult { Param = result.Param });
                            if (childResult == null) return context.Stopped ? new Outcome { Ending = Ending.Stopped, Node = id } : failed;
                            result = childResult;
                            id = builder.Next(id);
                            break;

                        case NodeKind.EventSender:
                            var sent = node.Sender(context, id, result);
                            if (builder.SendOf.TryGetValue(id, out var eventName))
                                context.Post(eventName, sent as SequenceActionResult ?? new SequenceActionResult { Param = sent });
                            id = builder.Next(id);
                            break;

                        case NodeKind.Fork:
                            var outcomes = builder.Successors(id).Select(branch =>
                            {
                                var branchResult = result;
                                var branchOutcome = default(Outcome);
                                var thread = new Thread(() => branchOutcome = Walk(builder, context, branch, branchResult, true)) { IsBackground = true };
                                thread.Start();
                                return (Thread: thread, Get: (Func<Outcome>)(() => branchOutcome));
                            }).ToList().Select(branch => { branch.Thread.Join(); return branch.Get(); }).ToList();
                            var bad = outcomes.FirstOrDefault(o => o.Ending == Ending.Failed || o.Ending == Ending.Stopped);
                            if (bad.Ending == Ending.Failed || bad.Ending == Ending.Stopped) return bad;
                            var joins = outcomes.Where(o => o.Ending == Ending.Joined).Select(o => o.Node).Distinct().ToList();
                            if (joins.Count != 1) return failed;
                            result = outcomes.Last().Result;
                            id = builder.Next(joins[0]);
                            break;

                        case NodeKind.Join:
                            if (untilJoin) return new Outcome { Ending = Ending.Joined, Node = id, Result = result };
                            id = builder.Next(id);
                            break;

                        default:
                            return failed;
                    }
                }
                catch (Exception e)
                {
                    Log.E($"[{id}] {e.GetType().Name}: {e.Message}", nameof(Walk));
                    return failed;
                }
            }
        }

        // An event queue: runs its chain once per event, in order, with at most `capacity` events waiting.
        class EventQueue
        {
            readonly BlockingCollection<SequenceActionResult> _Events;
            readonly Thread _Thread;

            public EventQueue(SequenceBuilder builder, SequenceContext context, string queueId)
            {
                _Events = new BlockingCollection<SequenceActionResult>(Math.Max(1, builder.Nodes[queueId].Capacity));
                _Thread = new Thread(() =>
                {
                    foreach (var message in _Events.GetConsumingEnumerable())
                    {
                        var outcome = Walk(builder, context, builder.Next(queueId), message, false);
                        if (outcome.Ending == Ending.Failed) Log.E($"Event queue {queueId} failed at [{outcome.Node}]", "EventQueue");
                    }
                })
                { IsBackground = true, Name = queueId };
                _Thread.Start();
            }

            public void Post(SequenceActionResult message) => _Events.Add(message);

            public void Finish()
            {
                _Events.CompleteAdding();
                _Thread.Join();
            }
        }
    }

    enum NodeKind { Action, Decision, Subsequence, EventSender, EventQ, Fork, Join }

    class SequenceNode
    {
        public NodeKind Kind;
        public Func<SequenceContext, string, SequenceActionResult, SequenceActionResult> Action;
        public Func<SequenceContext, string, ICollection<string>, SequenceActionResult, string> Decision;
        public Func<SequenceContext, string, SequenceActionResult, object> Sender;
        public SequenceBuilder Child;
        public int Capacity;
    }
}

namespace Aurora.Api
{
    public interface IAuroraEnvironment
    {
        ISettingEntry SettingEntry { get; }
        Aurora.Api.Manager.IRecipeManager RecipeManager { get; }
        IDeviceManager DeviceManager { get; }
        ISequenceEntry SequenceEntry { get; }
        IEventObservable EventObservable { get; }
        IEventPublisher EventPublisher { get; }
        IAlarmService AlarmService { get; }
        Aurora.Api.Manager.IViewManager ViewManager { get; }
    }

    public interface IDeviceManager { IDevice this[string id] { get; } }
    public interface IDevice { bool IsActivated { get; set; } }
    public interface IEventObservable { IObservable<EventMessage> AsObservable(string eventName); }
    public interface IEventPublisher { void Publish(EventMessage message); }
    public interface IServiceManager { object this[string id] { get; } }

    public interface ISettingEntry
    {
        object this[string key] { get; }
        void Save(string key, object setting, string caller);
    }

    public interface IAlarmService
    {
        void SetAlarm(int code, bool set);
        Aurora.Framework.Alarm.AlarmDescription GetAlarmDescription(int code);
    }

    public class EventMessage
    {
        internal readonly string Sender;
        internal readonly string Name;
        public object Param;

        public EventMessage(string sender, string name) : this(sender, name, null) { }

        public EventMessage(string sender, string name, object param)
        {
            Sender = sender;
            Name = name;
            Param = param;
        }
    }

    public static class ConstCommands
    {
        public const string EventChangeRecipeInfo = "EventChangeRecipeInfo";
    }

    public class Logger
    {
        readonly string _Name;

        public Logger(string name) => _Name = name;

        void Write(string level, string message, string func) =>
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} [{_Name}] {func}: {message}");

        public void I(string message, string func = null) => Write("I", message, func);
        public void D(string message, string func = null) => Write("D", message, func);
        public void W(string message, string func = null) => Write("W", message, func);
        public void E(string message, string func = null) => Write("E", message, func);
        public void V(string message, string func = null) => Write("V", message, func);
        public void FuncI(string message, string func = null) => Write("I", message, func);
        public void FuncE(string message, string func = null) => Write("E", message, func);
    }

    public enum LogLevel { Minimum, Error, Normal, Info, Debug }

    public class SequenceActionResult
    {
        public object Param;
    }

    public static class SequenceAction
    {
        public static SequenceActionResult Ok(object param = null) => new SequenceActionResult { Param = param };
    }

    public static class SequenceResult
    {
        public const int ActionFailed = -4000;
        internal const int Stopped = -1000;
    }

    public enum SequenceRunState { Idle, Running }

    public class SequenceContext
    {
        readonly SequenceContext _Parent;
        readonly ConcurrentDictionary<string, object> _Values = new ConcurrentDictionary<string, object>();
        volatile bool _Stopped;

        public ISettingEntry Settings;
        public IDeviceManager Devices;
        public IServiceManager Services;
        public IEventPublisher EventPublisher;
        internal Action<string, SequenceActionResult> Post;

        internal SequenceContext(AuroraEnvironment env)
        {
            Settings = env.SettingEntry;
            Devices = env.DeviceManager;
            Services = env.Services;
            EventPublisher = env.EventPublisher;
        }

        internal SequenceContext(SequenceContext parent)
        {
            _Parent = parent;
            Settings = parent.Settings;
            Devices = parent.Devices;
            Services = parent.Services;
            EventPublisher = parent.EventPublisher;
        }

        public bool Stopped
        {
            get => _Stopped || (_Parent != null && _Parent.Stopped);
            set => _Stopped = value;
        }

        // Polls the condition every retryCount ms until it holds (0), the budget of retryDelayMilliseconds runs out (-4000) or the run is stopped (-1000).
        public int RetryUntilSuccess(Func<bool> funcCondition, int retryDelayMilliseconds, int retryCount = default, bool calledBySequence = default)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                if (Stopped) return SequenceResult.Stopped;
                if (funcCondition()) return 0;
                if (watch.ElapsedMilliseconds >= retryDelayMilliseconds) return SequenceResult.ActionFailed;
                Thread.Sleep(Math.Max(1, retryCount));
            }
        }

        public void PutValue(string key, object value) => _Values[key] = value;

        public bool TryGetValue<T>(string key, out T value)
        {
            if (_Values.TryGetValue(key, out var stored) && stored is T typed)
            {
                value = typed;
                return true;
            }
            value = default;
            return false;
        }
    }

    public class SequenceFlowNode
    {
        readonly SequenceBuilder _Builder;
        internal readonly string Id;
        internal readonly List<(string From, string To)> Edges;

        internal SequenceFlowNode(SequenceBuilder builder, string id, List<(string, string)> edges = null)
        {
            _Builder = builder;
            Id = id;
            Edges = edges ?? new List<(string, string)>();
        }

        public SequenceFlowNode Send(string eventName)
        {
            _Builder.SendOf[Id] = eventName;
            return this;
        }

        public SequenceFlowNode On(string eventName)
        {
            _Builder.QueueOf[eventName] = Id;
            return this;
        }

        public static SequenceFlowNode operator >(SequenceFlowNode a, SequenceFlowNode b) =>
            new SequenceFlowNode(a._Builder, b.Id, a.Edges.Concat(new[] { (a.Id, b.Id) }).ToList());

        public static SequenceFlowNode operator <(SequenceFlowNode a, SequenceFlowNode b) => b > a;
    }

    public class SequenceBuilder
    {
        public const string FINAL = "FINAL";
        internal const string INIT = "INIT";
        internal const string FLOW_FINAL = "FLOW_FINAL";

        internal readonly Dictionary<string, SequenceNode> Nodes = new Dictionary<string, SequenceNode>();
        readonly Dictionary<string, List<string>> _Edges = new Dictionary<string, List<string>>();
        internal readonly Dictionary<string, string> SendOf = new Dictionary<string, string>();
        internal readonly Dictionary<string, string> QueueOf = new Dictionary<string, string>();
        internal Action<SequenceContext> StoppedHandler;
        internal Action<SequenceContext, string> ForceErrorHandler;
        readonly int _TimeoutMs;
        readonly bool _UseMetric;
        readonly LogLevel _Limit;

        public SequenceBuilder(int timeoutMs, bool useMetric, LogLevel limit)
        {
            _TimeoutMs = timeoutMs;
            _UseMetric = useMetric;
            _Limit = limit;
        }

        public SequenceFlowNode Init => new SequenceFlowNode(this, INIT);
        public SequenceFlowNode Final => new SequenceFlowNode(this, FINAL);
        public SequenceFlowNode FlowFinal => new SequenceFlowNode(this, FLOW_FINAL);
        public SequenceFlowNode this[string id] => new SequenceFlowNode(this, id);

        internal List<string> Successors(string id) => _Edges.TryGetValue(id, out var next) ? next : new List<string>();

        internal string Next(string id) => Successors(id).FirstOrDefault();

        void Add(string id, SequenceNode node) => Nodes[id] = node;

        public void AddAction(string id, Func<SequenceContext, string, SequenceActionResult, SequenceActionResult> action) =>
            Add(id, new SequenceNode { Kind = NodeKind.Action, Action = action });

        public void AddDecision(string id, Func<SequenceContext, string, ICollection<string>, SequenceActionResult, string> decision) =>
            Add(id, new SequenceNode { Kind = NodeKind.Decision, Decision = decision });

        public void AddSubsequence(string id, SequenceBuilder subsequence) =>
            Add(id, new SequenceNode { Kind = NodeKind.Subsequence, Child = subsequence });

        public void AddEventSender(string id, Func<SequenceContext, string, SequenceActionResult, object> sender) =>
            Add(id, new SequenceNode { Kind = NodeKind.EventSender, Sender = sender });

        public void AddEventQ(string id, int size) => Add(id, new SequenceNode { Kind = NodeKind.EventQ, Capacity = size });

        public void AddFork(string id) => Add(id, new SequenceNode { Kind = NodeKind.Fork });

        public void AddJoin(string id) => Add(id, new SequenceNode { Kind = NodeKind.Join });

        public void Flows(SequenceFlowNode flow)
        {
            foreach (var (from, to) in flow.Edges)
            {
                if (!_Edges.TryGetValue(from, out var next)) _Edges[from] = next = new List<string>();
                if (!next.Contains(to)) next.Add(to);
            }
        }

        public void OnStopped(Action<SequenceContext> onStopped) => StoppedHandler = onStopped;

        public void OnForceError(Action<SequenceContext, string> onForceError) => ForceErrorHandler = onForceError;

        public void Draw(string fileName) => new Logger("SequenceBuilder").D($"{Nodes.Count} nodes, drawing {fileName} needs the host's renderer", nameof(Draw));
    }

    public interface ISequence
    {
        SequenceRunState RunState { get; }
        void Start(object param = null, Action<SequenceActionResult> onCompleted = null, bool flag = false);
        void Stop();
    }

    public interface ISequenceEntry { ISequence this[string id] { get; } }

    public delegate void SequenceRegister(string id, SequenceBuilder builder);
    public delegate void RecipeRegister(string id, object recipe, Func<string, object, object> editorFactory);
    public delegate void ModelRegister(string id, IModelItem model, ModelItemEditorFactory editorFactory);
    public delegate void SettingRegister(string id, object setting, object editor);
    public delegate object ModelItemEditorFactory(string id, object item);

    public interface IModelItem { }

    // What the host calls on the plug-in it loads.
    public interface IEquipmentSetup
    {
        void OnSetAlarm(int code, bool isHeavy);
        void BuildMainStatusView(MainStatusBuilder builder);
        string GetEquipmentName();
        void OnStartUp();
        void OnShutDown();
        void OnPostDeviceActivated(string dev);
        void RegisterDevices(IDeviceRegistry registry);
        void RegisterRecipes(RecipeRegister register);
        void RegisterModels(ModelRegister register);
        void RegisterSequences(SequenceRegister register);
        void RegisterSettings(SettingRegister register);
        void RegisterServices(Aurora.Api.Services.IServiceRegistry register);
        void RegisterViews(Aurora.Api.Manager.IViewManager manager);
    }

    public interface IDeviceRegistry
    {
        void Register(string name, Func<object> ctor, object config, Func<object, object> ctrlFn = null);
    }

    public class MainStatusBuilder
    {
        public List<string> DeviceIds { get; } = new List<string>();

        public void AddDeviceActiveStatus(string deviceId) => DeviceIds.Add(deviceId);
    }

    public class EquipmentInfo
    {
        public bool AutomaticallyConnectDevices { get; set; } = true;
        public bool UseStream { get; set; }
    }

    public static class AccessControl
    {
        [Flags] public enum Roll { OP = 1, MAINT = 2, Eng = 4 }
    }
}

namespace Aurora.Api.Manager
{
    public interface IRecipeManager
    {
        RecipeInfo ActivatedRecipe();
        IEnumerable<RecipeInfo> Recipes();
        void ActivateRecipe(int id, string reason);
    }

    public interface IViewManager
    {
        void RegisterMainMenu(Aurora.View.MainMenu menu);
        void ChangeMenu(string mainMenu, string subMenu);
        void MainMenuEnable(bool enable, string mainMenu);
        void MainMenuAllEnable(bool enable);
    }
}

namespace Aurora.Framework.Alarm
{
    public class AlarmDescription
    {
        public AlarmLevel Level;
        public string Text;
    }

    public enum AlarmLevel { Critical, Warning }
}
