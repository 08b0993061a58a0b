/*
 * Ties the module controller, the saved system and the host's entity list together. The
 * constructor loads the saved system, then subscribes to the controller. System changes are saved
 * and turned into entities by Sync, and each module event goes to the entity whose id is built
 * from slot, output or channel. Configure switches the language, passes the parsed addresses on
 * and resyncs. Every access to the entity map takes _sync, including callbacks from socket
 * threads, so entity updates and Sync never interleave.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;
using EvvoNia.Crestron.Licensing;
using EvvoNia.SyteRix.Core;

namespace EvvoNia.SyteRix.CrestronDriver
{
    /// <summary>
    /// The driver that the Crestron Home host creates: joins the controller, the saved system and
    /// the entities of each module, and routes the controller's events to them.
    /// </summary>
    public sealed class McPlatformDriver : IDisposable
    {
        /// <summary>
        /// Used for any address given without ":port".
        /// </summary>
        public const int DefaultPort = 5000;

        private readonly DriverImplementationResources _resources;
        private readonly string _dataDirectory;
        private readonly SettingsStore _settings;
        /// <summary>
        /// Guards _entities and the Strings swap. Monitor locks are reentrant, so Sync can take it
        /// again inside the SystemChanged handler.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>Started entities, by controller id.</summary>
        private readonly Dictionary<string, McChildEntity> _entities = new Dictionary<string, McChildEntity>();

        public McPlatformDriver(string instanceId, string dataDirectory, DriverImplementationResources resources)
        {
            _resources = resources;
            _dataDirectory = dataDirectory;
            _settings = new SettingsStore(new FileLicenseStore(dataDirectory), instanceId, LogError);
            // The license is read through the lambda at each check, not once at startup.
            Controller = new McController(new TcpMcNetwork(), LogInfo) { CommandsAllowed = () => IsLicensed };
            // Handlers are attached after Load, so nothing Load raises reaches them. Sync builds
            // the entities later, from Configure or a SystemChanged.
            Controller.Load(_settings.LoadSystem());
            // Saves and syncs the current system, not the event's copy: copies raised on different
            // socket threads can arrive out of order.
            Controller.SystemChanged += _ =>
            {
                lock (_sync)
                {
                    var system = Controller.System;
                    _settings.SaveSystem(system);
                    Sync(system);
                }
            };
            // Module entities refresh their own status; every other entity on the slot only takes
            // the online flag.
            Controller.ModuleStateChanged += slot => ForSlot(slot, entity =>
            {
                if (entity is McModuleEntity module)
                    module.UpdateStatus();
                else
                    entity.SetOnline(Controller.IsOnline(slot));
            });
            // With drops events for ids that have no entity, such as an output beyond the known
            // count.
            Controller.OutputChanged += (slot, output, level) => With<McLightEntity>(LightId(slot, output), light => light.ApplyLevel(level));
            Controller.InputChanged += (slot, input, mode, value, previous) => With<McModuleEntity>(ModuleId(slot), module => module.ApplyInput(input, mode, value));
            Controller.BlindChanged += (slot, channel, percent) => With<McShadeEntity>(ShadeId(slot, channel), shade => shade.ApplyPosition(percent));
        }

        public McController Controller { get; }

        internal Strings Strings { get; private set; } = new Strings(true);

        public bool IsLicensed => LicenseCheck.IsLicensed();

        /// <summary>
        /// Applies the instance's settings: module addresses (ip or ip:port, separated by commas,
        /// spaces or new lines) and the language ("pt" or "en").
        /// </summary>
        public void Configure(string addresses, string language)
        {
            // Anything other than "en", including null or empty, selects Portuguese.
            var portuguese = !string.Equals(language?.Trim(), "en", StringComparison.OrdinalIgnoreCase);
            lock (_sync)
            {
                // Entities are refreshed only on a real change, under the lock, so none is added
                // partway through.
                if (portuguese != Strings.IsPortuguese)
                {
                    Strings = new Strings(portuguese);
                    foreach (var entity in _entities.Values)
                        entity.Refresh();
                }
            }
            // Sync then uses the controller's system as it stands after the new addresses.
            Controller.Configure(ParseAddresses(addresses));
            lock (_sync)
                Sync(Controller.System);
        }

        internal void LogInfo(string message) => _resources.Logger?.Log(LogEntryLevel.Info, message);

        internal void LogError(string message) => _resources.Logger?.Log(LogEntryLevel.Error, message);

        private List<(string Ip, int Port)> ParseAddresses(string text)
        {
            var addresses = new List<(string Ip, int Port)>();
            foreach (var entry in (text ?? string.Empty).Split(new[] { ',', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var colon = entry.IndexOf(':');
                var ip = colon < 0 ? entry : entry.Substring(0, colon);
                var port = DefaultPort;
                // The round-trip test rejects forms that IPAddress accepts but prints differently,
                // such as "10.1". IPv6 addresses hold colons, so their ip part never parses.
                // NumberStyles.None refuses signs and spaces, and the port must be 1..65535.
                if (IPAddress.TryParse(ip, out var address) && address.ToString() == ip
                    && (colon < 0 || int.TryParse(entry.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port) && port > 0 && port < 65536))
                    addresses.Add((ip, port));
                else
                    LogError("Endereco invalido ignorado: " + entry);
            }
            return addresses;
        }

        /// <summary>
        /// These ids are both the map keys and the entities' ids; slot 3, output 2 gives
        /// "light3_2".
        /// </summary>
        private static string ModuleId(int slot) => "module" + slot;
        private static string LightId(int slot, int output) => "light" + slot + "_" + output;
        private static string ShadeId(int slot, int channel) => "shade" + slot + "_" + channel;

        /// <summary>Creates the entities that the system has and this driver lacks, applies the
        /// module to the others and drops those whose module, output or curtain went.</summary>
        private void Sync(McSystem system)
        {
            lock (_sync)
            {
                var kept = new HashSet<string>();
                // kept collects every id the system still implies; every other entity is removed
                // below.
                foreach (var module in system.Modules)
                {
                    Keep(kept, ModuleId(module.Slot), entity => ((McModuleEntity)entity).ApplyModule(module),
                        () => new McModuleEntity(ModuleId(module.Slot), module, this, _resources, _dataDirectory));
                    // Lights only once a status has told the kind and the output count.
                    for (var output = 1; output <= module.Outputs; output++)
                        Keep(kept, LightId(module.Slot, output), entity => ((McLightEntity)entity).ApplyModule(module),
                            () => new McLightEntity(LightId(module.Slot, output), module, output, this, _resources, _dataDirectory));
                    // Curtain channels count from 0, while outputs count from 1.
                    for (var channel = 0; channel < module.Blinds; channel++)
                        Keep(kept, ShadeId(module.Slot, channel), entity => ((McShadeEntity)entity).ApplyModule(module),
                            () => new McShadeEntity(ShadeId(module.Slot, channel), module, channel, this, _resources, _dataDirectory));
                }
                // ToList copies the candidates so the map can change inside the loop. Each entity
                // is stopped and disposed before it leaves the map and the host.
                foreach (var entity in _entities.Values.Where(e => !kept.Contains(e.ControllerId)).ToList())
                {
                    entity.Stop();
                    entity.Dispose();
                    _entities.Remove(entity.ControllerId);
                    _resources.RemoveEntity(entity);
                }
            }
        }

        private void Keep(HashSet<string> kept, string id, Action<McChildEntity> apply, Func<McChildEntity> create)
        {
            kept.Add(id);
            // An existing entity is updated in place, so the host keeps the same object.
            if (_entities.TryGetValue(id, out var entity))
            {
                apply(entity);
                return;
            }
            // A new entity enters the map and the host's list before Start runs.
            entity = create();
            _entities[id] = entity;
            _resources.AddEntity(entity);
            entity.Start();
        }

        private void With<T>(string id, Action<T> action) where T : McChildEntity
        {
            lock (_sync)
            {
                // Ids are built per type in Sync, so the cast matches: a light id only ever holds
                // a McLightEntity.
                if (_entities.TryGetValue(id, out var entity))
                    action((T)entity);
            }
        }

        private void ForSlot(int slot, Action<McChildEntity> action)
        {
            lock (_sync)
            {
                // Matches on Slot, so the module entity and all its lights and shades receive the
                // call.
                foreach (var entity in _entities.Values.Where(e => e.Slot == slot))
                    action(entity);
            }
        }

        public void Dispose()
        {
            Controller.Dispose();
            // An empty system leaves nothing kept, so every entity is stopped, disposed and
            // removed.
            Sync(new McSystem());
        }
    }
}
