// Stand-in for the Crestron Home device-driver SDK, the host's library, which no registry serves:
// the members this driver calls, and what a host needs to read an entity's properties, run its
// commands and listen to its notifications, definition changes and events.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public enum DriverEntityValueType { Boolean, String, Decimal, Integer }

    /// <summary>A property value or command argument: a bool, a string or a number.</summary>
    public readonly struct DriverEntityValue
    {
        public DriverEntityValue(string value) => Value = value ?? string.Empty;
        public DriverEntityValue(bool value) => Value = value;
        public DriverEntityValue(double value) => Value = value;

        public object Value { get; }

        /// <summary>The value converted to a command parameter's type.</summary>
        public object As(Type type) => type == typeof(string) ? ToString() : Convert.ChangeType(Value, type, CultureInfo.InvariantCulture);

        public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture);
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Logging
{
    public enum LogEntryLevel { Debug = 0, Info = 1000, Warning = 2000, Error = 3000 }

    public interface ILogger
    {
        void Log(LogEntryLevel level, string message);
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>What the host hands a driver: its loggers and the host's list of the driver's entities.</summary>
    public sealed class DriverImplementationResources
    {
        public DriverImplementationResources(ILogger logger)
        {
            InitLogger = logger;
            Logger = logger;
        }

        public ILogger InitLogger { get; }
        public ILogger Logger { get; }
        public ConcurrentDictionary<string, ReflectedAttributeDriverEntity> Entities { get; } = new ConcurrentDictionary<string, ReflectedAttributeDriverEntity>();
        public event Action<ReflectedAttributeDriverEntity> EntityAdded;

        public void AddEntity(ReflectedAttributeDriverEntity entity)
        {
            Entities[entity.ControllerId] = entity;
            EntityAdded?.Invoke(entity);
        }

        public void RemoveEntity(ReflectedAttributeDriverEntity entity) => Entities.TryRemove(entity.ControllerId, out _);
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public sealed class BoundItem<T>
    {
        public BoundItem(object target, T item)
        {
            Target = target;
            Item = item;
        }

        public object Target { get; }
        public T Item { get; }
    }

    /// <summary>A property: its type, its value read from the target, and what a UI shows of it.</summary>
    public class PropertyInstance
    {
        private readonly Func<object, DriverEntityValue?> _get;

        public PropertyInstance(DriverEntityValueType type, Func<object, DriverEntityValue?> get)
        {
            Type = type;
            _get = get;
        }

        public DriverEntityValueType Type { get; }
        public string FriendlyName { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public double Step { get; set; }
        public string Unit { get; set; }
        /// <summary>A selector's choices: value and shown name.</summary>
        public IList<KeyValuePair<string, string>> Choices { get; set; }

        public DriverEntityValue? GetValue(object target, object context) => _get(target);
    }

    public sealed class UiDefinitionProperty : PropertyInstance
    {
        private UiDefinitionProperty(string xml) : base(DriverEntityValueType.String, _ => new DriverEntityValue(xml)) { }

        /// <summary>Null where the folder holds no UiDefinition.xml; fails on XML that is not well formed.</summary>
        public static UiDefinitionProperty LoadFromDirectoryIfExists(string path, ILogger logger, LogEntryLevel level)
        {
            var file = Path.Combine(path, "UiDefinition.xml");
            if (!File.Exists(file))
                return null;
            var xml = File.ReadAllText(file);
            XDocument.Parse(xml);
            logger?.Log(level, "UiDefinition loaded from " + file);
            return new UiDefinitionProperty(xml);
        }
    }

    public class CommandInstance
    {
        private readonly Action<object, DriverEntityValue[]> _execute;

        public CommandInstance(Action<object, DriverEntityValue[]> execute) => _execute = execute;

        public void Execute(object target, params DriverEntityValue[] args) => _execute(target, args);
    }

    /// <summary>extension:doCommand: runs the command named by the first argument with the others.</summary>
    public sealed class ExtensionDoCommandExecutor : CommandInstance
    {
        public ExtensionDoCommandExecutor(Func<string, BoundItem<CommandInstance>> getCommand, ILogger logger)
            : base((target, args) => Run(getCommand, logger, args[0].ToString(), args.Skip(1).ToArray())) { }

        internal static void Run(Func<string, BoundItem<CommandInstance>> getCommand, ILogger logger, string id, DriverEntityValue[] args)
        {
            try
            {
                var command = getCommand(id) ?? throw new ArgumentException("unknown command");
                command.Item.Execute(command.Target, args);
            }
            catch (Exception ex)
            {
                logger?.Log(LogEntryLevel.Error, id + " failed: " + (ex.InnerException ?? ex).Message);
            }
        }
    }

    /// <summary>extension:setPropertyValue: a property id and a value run the command "set" + that id
    /// with its first letter upper-cased.</summary>
    public sealed class ExtensionSetPropertyValueExecutor : CommandInstance
    {
        public ExtensionSetPropertyValueExecutor(Func<string, BoundItem<CommandInstance>> getCommand, ILogger logger)
            : base((target, args) => ExtensionDoCommandExecutor.Run(getCommand, logger,
                "set" + char.ToUpperInvariant(args[0].ToString()[0]) + args[0].ToString().Substring(1), args.Skip(1).ToArray())) { }
    }

    public sealed class ManuallyRaisedEventInstance
    {
        public ManuallyRaisedEventInstance(string id, string friendlyName)
        {
            Id = id;
            FriendlyName = friendlyName;
        }

        public string Id { get; }
        public string FriendlyName { get; }
        internal Action<object> Raised { get; set; }

        public void RaiseEvent(object payload) => Raised?.Invoke(payload);
    }

    /// <summary>Held while an entity's definitions change or are read.</summary>
    public sealed class DefinitionLock
    {
        internal readonly object Sync = new object();

        public IDisposable Enter()
        {
            Monitor.Enter(Sync);
            return new Release(Sync);
        }

        private sealed class Release : IDisposable
        {
            private readonly object _sync;
            public Release(object sync) => _sync = sync;
            public void Dispose() => Monitor.Exit(_sync);
        }
    }

    /// <summary>Base of an entity: keeps what is added and what its [EntityProperty] and
    /// [EntityCommand] members declare, and tells the host of changes.</summary>
    public abstract class ReflectedAttributeDriverEntity : IDisposable
    {
        private readonly Dictionary<string, BoundItem<PropertyInstance>> _properties = new Dictionary<string, BoundItem<PropertyInstance>>();
        private readonly Dictionary<string, BoundItem<CommandInstance>> _commands = new Dictionary<string, BoundItem<CommandInstance>>();
        private readonly Dictionary<string, ManuallyRaisedEventInstance> _events = new Dictionary<string, ManuallyRaisedEventInstance>();

        protected ReflectedAttributeDriverEntity(string controllerId)
        {
            ControllerId = controllerId;
            foreach (var property in GetType().GetProperties())
            {
                var attribute = property.GetCustomAttribute<EntityPropertyAttribute>();
                if (attribute != null)
                    AddProperty(this, attribute.Id, new PropertyInstance(attribute.Type, target => ToValue(property.GetValue(target))) { FriendlyName = attribute.FriendlyName });
            }
            foreach (var method in GetType().GetMethods())
            {
                var attribute = method.GetCustomAttribute<EntityCommandAttribute>();
                if (attribute != null)
                    AddCommand(this, attribute.Id, new CommandInstance((target, args) =>
                        method.Invoke(target, method.GetParameters().Select((parameter, index) => args[index].As(parameter.ParameterType)).ToArray())));
            }
        }

        public string ControllerId { get; }
        public DefinitionLock DefinitionLock { get; } = new DefinitionLock();
        public event Action<string, DriverEntityValue> PropertyChanged;
        public event Action DefinitionChanged;
        public event Action<string, object> EventRaised;

        public IList<string> PropertyIds { get { lock (DefinitionLock.Sync) return _properties.Keys.ToList(); } }

        public PropertyInstance GetProperty(string id)
        {
            lock (DefinitionLock.Sync)
                return _properties.TryGetValue(id, out var property) ? property.Item : null;
        }

        public DriverEntityValue? GetPropertyValue(string id)
        {
            BoundItem<PropertyInstance> property;
            lock (DefinitionLock.Sync)
                _properties.TryGetValue(id, out property);
            return property?.Item.GetValue(property.Target, null);
        }

        public BoundItem<CommandInstance> GetCommand(string id)
        {
            lock (DefinitionLock.Sync)
                return _commands.TryGetValue(id, out var command) ? command : null;
        }

        /// <summary>Runs a command as the host does; an unknown id throws.</summary>
        public void ExecuteCommand(string id, params DriverEntityValue[] args)
        {
            var command = GetCommand(id) ?? throw new ArgumentException("unknown command " + id);
            command.Item.Execute(command.Target, args);
        }

        protected void AddProperty(object target, string id, PropertyInstance property)
        {
            lock (DefinitionLock.Sync)
                _properties[id] = new BoundItem<PropertyInstance>(target, property);
        }

        protected void AddCommand(object target, string id, CommandInstance command)
        {
            lock (DefinitionLock.Sync)
                _commands[id] = new BoundItem<CommandInstance>(target, command);
        }

        protected void AddEvent(object target, string id, ManuallyRaisedEventInstance instance)
        {
            instance.Raised = payload => EventRaised?.Invoke(id, payload);
            lock (DefinitionLock.Sync)
                _events[id] = instance;
        }

        protected void RemoveEvent(string id)
        {
            lock (DefinitionLock.Sync)
                _events.Remove(id);
        }

        protected void NotifyPropertyChanged(string id, DriverEntityValue value) => PropertyChanged?.Invoke(id, value);

        protected void RaiseDefinitionChangedEvent() => DefinitionChanged?.Invoke();

        public virtual void Dispose() { }

        private static DriverEntityValue ToValue(object value)
        {
            if (value is bool flag)
                return new DriverEntityValue(flag);
            if (value == null || value is string)
                return new DriverEntityValue((string)value);
            return new DriverEntityValue(Convert.ToDouble(value, CultureInfo.InvariantCulture));
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyAttribute : Attribute
    {
        public string Id { get; set; }
        public string FriendlyName { get; set; }
        public DriverEntityValueType Type { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyMetadataAttribute : Attribute
    {
        public bool ExtensionUiProperty { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandAttribute : Attribute
    {
        public string Id { get; set; }
        public string FriendlyName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandMetadataAttribute : Attribute
    {
        public bool Programmable { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class EntityParameterAttribute : Attribute
    {
        public string Id { get; set; }
        public DriverEntityValueType Type { get; set; }
    }
}
