/*
 * Keeps the configured modules in a McSystem, one McLink connection per slot and a per-slot
 * McModuleState, all guarded by a single lock. Configure reconciles the module list against an
 * address list, then StartLinks creates or restarts links. Each link's connection and line events
 * feed OnConnection and OnLine, which parse replies with McProtocol, update the state and raise
 * the change events. Commands need the module's MAC, which is learned from the macaddr reply;
 * without it they return false. Events and SystemChanged are raised outside the lock with cloned
 * snapshots, so handlers can call back into the controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvvoNia.SyteRix.Core
{
    /// <summary>Estado desta instancia dos modulos.</summary>
    public sealed class McModuleState
    {
        /// <summary>
        /// Set only by OnConnection; it goes back to false when the link reports a drop.
        /// </summary>
        public bool Online { get; internal set; }
        /// <summary>Chegou ao menos um status deste socket, para nao anunciar.</summary>
        public bool HasStatus { get; internal set; }
        /// <summary>
        /// Filled from a firmware reply recognised by McProtocol.TryFirmware.
        /// </summary>
        public string Firmware { get; internal set; } = string.Empty;
        /// <summary>Indexado pelo indice da entrada (0..11). -1 = desconhecido.</summary>
        public int[] Inputs { get; } = Enumerable.Repeat(-1, 12).ToArray();
        /// <summary>Percentual por canal 1..12 (rele = 0/100).</summary>
        public Dictionary<int, int> Levels { get; } = new Dictionary<int, int>();
        /// <summary>Posicao em percentual por canal 0..7.</summary>
        public Dictionary<int, int> Blinds { get; } = new Dictionary<int, int>();
    }

    /// <summary>Conexoes dos modulos e o snapshot de estado, com eventos de
    /// mudanca vindos dos status. Despacha nas threads dos sockets.</summary>
    public sealed class McController : IDisposable
    {
        private readonly IMcNetwork _network;
        private readonly Action<string> _log;
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by slot. The controller owns each link and disposes it when its module is removed
        /// or on Dispose.
        /// </summary>
        private readonly Dictionary<int, McLink> _links = new Dictionary<int, McLink>();
        /// <summary>
        /// Keyed by slot and mutated only under _lock. State hands out these live objects, not
        /// copies.
        /// </summary>
        private readonly Dictionary<int, McModuleState> _states = new Dictionary<int, McModuleState>();
        /// <summary>
        /// Callers only ever receive clones of this object, through System and Module, so they
        /// cannot change it behind the lock.
        /// </summary>
        private McSystem _system = new McSystem();
        private bool _disposed;

        /// <summary>
        /// Links call this through a lambda that reads the property at call time, so assigning a
        /// new delegate later also affects links that already exist.
        /// </summary>
        public Func<bool> CommandsAllowed { get; set; } = () => true;

        public McController(IMcNetwork network, Action<string> log)
        {
            _network = network;
            _log = log;
        }

        /// <summary>Ajuste de cada link criado.</summary>
        public Action<McLink> LinkSetup { get; set; }

        /// <summary>Levado a quem persiste a configuracao.</summary>
        public event Action<McSystem> SystemChanged;
        /// <summary>Conexao ou status de um modulo mudou.</summary>
        public event Action<int> ModuleStateChanged;
        public event Action<int, int, int> OutputChanged;
        public event Action<int, int, InputMode, int, int> InputChanged;
        public event Action<int, int, int> BlindChanged;

        public McSystem System
        {
            get
            {
                // The clone is taken under the lock, so the caller gets a consistent copy.
                lock (_lock)
                    return _system.Clone();
            }
        }

        /// <summary>Carrega a configuracao do store; nao inicia conexoes.</summary>
        public void Load(McSystem system)
        {
            // A clone is stored so that later edits by the caller do not leak in; null gives an
            // empty system.
            lock (_lock)
                _system = system?.Clone() ?? new McSystem();
        }

        /// <summary>Reconcilia os modulos com a lista de ips da instancia. Mantem o
        /// slot de quem continua; ip novo entra no primeiro slot livre.</summary>
        public void Configure(IList<(string Ip, int Port)> addresses)
        {
            // Tracks whether any module was added, removed or changed port; only then is
            // SystemChanged raised.
            var changed = false;
            McSystem snapshot;
            lock (_lock)
            {
                if (_disposed)
                    return;
                // Collects the surviving and new modules in the order of the address list, before
                // they are sorted by slot.
                var keep = new List<McModule>();
                foreach (var (ip, port) in addresses)
                {
                    // An IP is matched case-insensitively, and a match keeps its slot, MAC and
                    // other settings.
                    var existing = _system.Modules.FirstOrDefault(m => string.Equals(m.Ip, ip, StringComparison.OrdinalIgnoreCase));
                    if (existing == null)
                    {
                        var slot = 1;
                        // Slots of modules about to be removed still count as taken in this pass,
                        // and so do new modules already in keep. Example: existing slots 1 and 3
                        // with no new ones yet gives slot 2, and a second new IP then gets slot 4.
                        while (_system.Modules.Any(m => m.Slot == slot) || keep.Any(m => m.Slot == slot))
                            slot++;
                        existing = new McModule { Slot = slot, Ip = ip, Port = port };
                        changed = true;
                        _log?.Invoke("Modulo adicionado: " + ip + ":" + port);
                    }
                    else if (existing.Port != port)
                    {
                        // Only the model is updated here; StartLinks sees that link.Port differs
                        // and restarts the link.
                        existing.Port = port;
                        changed = true;
                    }
                    keep.Add(existing);
                }
                foreach (var removed in _system.Modules.Where(m => !keep.Contains(m)))
                {
                    changed = true;
                    _log?.Invoke("Modulo removido: " + removed.Ip);
                    // A removed module's link is disposed while the lock is held, and its state is
                    // dropped. Late callbacks for that slot then find no state and return early.
                    if (_links.TryGetValue(removed.Slot, out var link))
                    {
                        link.Dispose();
                        _links.Remove(removed.Slot);
                    }
                    _states.Remove(removed.Slot);
                }
                _system.Modules = keep.OrderBy(m => m.Slot).ToList();
                snapshot = _system.Clone();
            }
            // Runs even when nothing changed, so every configured module is handed to link.Start
            // again.
            StartLinks();
            if (changed)
                SystemChanged?.Invoke(snapshot);
        }

        /// <summary>
        /// Creates the missing links and states, then starts each one. Creation happens under the
        /// lock, but Stop, Port and Start are called outside it.
        /// </summary>
        private void StartLinks()
        {
            List<McModule> modules;
            lock (_lock)
                modules = _system.Modules.ToList();
            // The lock is taken again for each module, so a Dispose arriving midway stops the loop
            // at the next module.
            foreach (var module in modules)
            {
                McLink link;
                var created = false;
                lock (_lock)
                {
                    if (_disposed)
                        return;
                    if (!_links.TryGetValue(module.Slot, out link))
                    {
                        // Copied into a local so each handler stays bound to its own slot.
                        var slot = module.Slot;
                        // The display name of model plus IP is only used to label the link.
                        link = new McLink(_network, module.Model + " " + module.Ip, _log) { CommandsAllowed = () => CommandsAllowed() };
                        LinkSetup?.Invoke(link);
                        link.ConnectionChanged += online => OnConnection(slot, online);
                        link.LineReceived += line => OnLine(slot, line);
                        _links[slot] = link;
                        created = true;
                    }
                    if (!_states.ContainsKey(module.Slot))
                        _states[module.Slot] = new McModuleState();
                }
                // A new link, or one whose port changed, is stopped and given the port before
                // Start, so it connects on the configured port.
                if (created || link.Port != module.Port)
                {
                    link.Stop();
                    link.Port = module.Port;
                }
                link.Start(module.Ip);
            }
        }

        public McModule Module(int slot)
        {
            lock (_lock)
                return _system.Modules.FirstOrDefault(m => m.Slot == slot)?.Clone();
        }

        public McModuleState State(int slot)
        {
            lock (_lock)
                return _states.TryGetValue(slot, out var state) ? state : null;
        }

        public bool IsOnline(int slot) => State(slot)?.Online == true;
        /// <summary>
        /// An unknown slot or output reads as 0, the same as off, so Toggle turns it on.
        /// </summary>
        public int Level(int slot, int output)
        {
            lock (_lock)
                return _states.TryGetValue(slot, out var state) && state.Levels.TryGetValue(output, out var level) ? level : 0;
        }
        /// <summary>
        /// Null means no blind report has arrived for that channel yet, not a closed blind.
        /// </summary>
        public int? BlindPosition(int slot, int channel)
        {
            lock (_lock)
                return _states.TryGetValue(slot, out var state) && state.Blinds.TryGetValue(channel, out var value) ? value : (int?)null;
        }

        public void SetInputMode(int slot, int input, InputMode mode)
        {
            // Inputs are numbered 1..12 and stored at index input-1; any other number is ignored.
            if (input < 1 || input > 12)
                return;
            UpdateModule(slot, module =>
            {
                if (module.InputModes[input - 1] == mode)
                    return false;
                module.InputModes[input - 1] = mode;
                return true;
            });
        }

        public void SetBlindCount(int slot, int count)
        {
            // Clamped to 0..8. For example, 10 becomes 8 and -2 becomes 0.
            count = Math.Max(0, Math.Min(8, count));
            if (UpdateModule(slot, module =>
            {
                if (module.Blinds == count)
                    return false;
                module.Blinds = count;
                return true;
            }))
            {
                // After a real change the position of each configured channel is queried;
                // QueryBlind does nothing while the MAC is still unknown.
                for (var channel = 0; channel < count; channel++)
                    QueryBlind(slot, channel);
            }
        }

        /// <summary>Aplica uma mudanca no modulo do sistema, levando SystemChanged.</summary>
        private bool UpdateModule(int slot, Func<McModule, bool> change)
        {
            McSystem snapshot;
            lock (_lock)
            {
                var module = _system.Modules.FirstOrDefault(m => m.Slot == slot);
                if (module == null || !change(module))
                    return false;
                snapshot = _system.Clone();
            }
            SystemChanged?.Invoke(snapshot);
            return true;
        }

        public bool SetOutput(int slot, int output, bool on)
        {
            var module = Module(slot);
            if (module == null || string.IsNullOrEmpty(module.Mac))
                return false;
            // An output is switched fully on or off: 255 or 0 for a dimmer, 1 or 0 for a relay.
            var command = module.Kind == ModuleKind.Dimmer
                ? McProtocol.SetDimmer(module.Mac, output, on ? 255 : 0)
                : McProtocol.SetRelay(module.Mac, output, on ? 1 : 0);
            return Send(slot, command);
        }

        /// <summary>Percentual de 0..100 ao dimmer; rampSeconds vira ramp no firmware.</summary>
        public bool SetLevel(int slot, int output, int percent, double? rampSeconds = null)
        {
            var module = Module(slot);
            if (module == null || string.IsNullOrEmpty(module.Mac))
                return false;
            // A non-dimmer module is switched on for any percent above 0 and off for 0.
            if (module.Kind != ModuleKind.Dimmer)
                return SetOutput(slot, output, percent > 0);
            // Converts seconds to tenths. For example, 2.5 s becomes 25, and null sends no ramp.
            int? ramp = rampSeconds.HasValue ? (int?)Math.Round(rampSeconds.Value * 10) : null;
            return Send(slot, McProtocol.SetDimmer(module.Mac, output, McProtocol.ToDevice(percent), ramp));
        }

        /// <summary>
        /// Decides from the cached level, so a stale level sends the opposite of what is needed.
        /// </summary>
        public bool Toggle(int slot, int output) => SetOutput(slot, output, Level(slot, output) == 0);

        public bool SetBlind(int slot, int channel, int percent)
        {
            var module = Module(slot);
            if (module == null || string.IsNullOrEmpty(module.Mac))
                return false;
            return Send(slot, McProtocol.SetBlind(module.Mac, channel, McProtocol.ToDevice(percent)));
        }

        public bool StopBlind(int slot, int channel)
        {
            var module = Module(slot);
            if (module == null || string.IsNullOrEmpty(module.Mac))
                return false;
            return Send(slot, McProtocol.StopBlind(module.Mac, channel));
        }

        public void QueryBlind(int slot, int channel)
        {
            var module = Module(slot);
            if (module != null && !string.IsNullOrEmpty(module.Mac))
                Send(slot, McProtocol.GetBlind(module.Mac, channel), true);
        }

        /// <summary>Pede MAC e firmware.</summary>
        public void Refresh(int slot)
        {
            // These two requests take no MAC, so they can go out before the module is identified.
            // The answers arrive in OnLine.
            Send(slot, "get_mac_addr", true);
            Send(slot, "get_firmware_version", true);
        }

        /// <summary>
        /// Returns false when the slot has no link. The link is looked up under the lock, but its
        /// Send is called outside it.
        /// </summary>
        private bool Send(int slot, string command, bool query = false)
        {
            McLink link;
            lock (_lock)
                _links.TryGetValue(slot, out link);
            return link != null && link.Send(command, query);
        }

        private void OnConnection(int slot, bool online)
        {
            lock (_lock)
            {
                // A slot that was removed in the meantime is ignored and raises no event.
                if (!_states.TryGetValue(slot, out var state))
                    return;
                state.Online = online;
                // On a drop, HasStatus is reset so that the first status after reconnecting sends
                // no input events, and inputs go back to -1 (unknown).
                if (!online)
                {
                    state.HasStatus = false;
                    for (var index = 0; index < state.Inputs.Length; index++)
                        state.Inputs[index] = -1;
                }
            }
            // On connect the MAC and firmware are requested. When the MAC is already stored, the
            // status is requested right away instead of waiting for the macaddr reply.
            if (online)
            {
                var module = Module(slot);
                Refresh(slot);
                if (module != null && !string.IsNullOrEmpty(module.Mac))
                    Send(slot, McProtocol.GetStatus(module.Mac), true);
            }
            // Raised for both connect and disconnect.
            ModuleStateChanged?.Invoke(slot);
        }

        /// <summary>Interpreta uma linha buffered de um socket.</summary>
        internal void OnLine(int slot, string line)
        {
            // Firmware replies are checked before Split and handled on their own.
            if (McProtocol.TryFirmware(line, out var version))
            {
                lock (_lock)
                {
                    if (_states.TryGetValue(slot, out var state))
                        state.Firmware = version;
                }
                ModuleStateChanged?.Invoke(slot);
                return;
            }
            // Lines that do not split, and commands not listed below, are dropped silently.
            if (!McProtocol.Split(line, out var command, out var args))
                return;
            switch (command)
            {
                case "macaddr":
                case "macaddr_RT":
                    OnMac(slot, args);
                    break;
                case "setcmd":
                    OnStatus(slot, McProtocol.ParseRelayStatus(args));
                    break;
                case "setdmmd":
                    OnStatus(slot, McProtocol.ParseDimmerStatus(args));
                    break;
                case "setbmcb0md":
                    if (McProtocol.TryParseBlind(args, out var channel, out var position))
                    {
                        // The device position is converted to a percent before it is cached and
                        // raised.
                        var percent = McProtocol.BlindPercent(position);
                        lock (_lock)
                        {
                            if (_states.TryGetValue(slot, out var state))
                                state.Blinds[channel] = percent;
                        }
                        // Raised on every blind report, even when the percent did not change.
                        BlindChanged?.Invoke(slot, channel, percent);
                    }
                    break;
            }
        }

        private void OnMac(int slot, string value)
        {
            // A reply from which no MAC can be taken is ignored.
            var mac = McProtocol.MacArgument(value);
            if (mac == null)
                return;
            // SystemChanged is raised only when the MAC differs from the stored one.
            UpdateModule(slot, m =>
            {
                if (m.Mac == mac)
                    return false;
                m.Mac = mac;
                return true;
            });
            // Every macaddr reply triggers a status request, plus a position query for each
            // configured blind channel.
            Send(slot, McProtocol.GetStatus(mac), true);
            var module = Module(slot);
            for (var channel = 0; channel < (module?.Blinds ?? 0); channel++)
                QueryBlind(slot, channel);
        }

        /// <summary>Guarda os estados e avisa as mudancas de saidas e entradas.</summary>
        private void OnStatus(int slot, ModuleStatus status)
        {
            if (status == null)
                return;
            // The module kind and output count are learned from the status itself, and
            // SystemChanged is raised when either changes.
            UpdateModule(slot, m =>
            {
                if (m.Kind == status.Kind && m.Outputs == status.Outputs.Count)
                    return false;
                m.Kind = status.Kind;
                m.Outputs = status.Outputs.Count;
                _log?.Invoke("Modulo " + m.Ip + ": " + m.Model + " com " + m.Outputs + " saidas");
                return true;
            });
            // Read after the update so that Kind and InputModes are current for the comparison
            // below.
            var module = Module(slot);
            var outputChanges = new List<(int Output, int Level)>();
            var inputChanges = new List<(int Input, InputMode Mode, int Status, int Previous)>();
            bool first;
            lock (_lock)
            {
                if (module == null || !_states.TryGetValue(slot, out var state))
                    return;
                // True for the first status since the state was created or since the last
                // disconnect.
                first = !state.HasStatus;
                state.HasStatus = true;
                for (var index = 0; index < status.Outputs.Count; index++)
                {
                    // Dimmer values go through ToPercent; for a relay, any nonzero value counts as
                    // 100.
                    var level = status.Kind == ModuleKind.Dimmer ? McProtocol.ToPercent(status.Outputs[index]) : (status.Outputs[index] > 0 ? 100 : 0);
                    // On the first status every output is reported, even when it matches the
                    // cached level.
                    if ((!state.Levels.TryGetValue(index + 1, out var previous) || previous != level) || first)
                    {
                        state.Levels[index + 1] = level;
                        outputChanges.Add((index + 1, level));
                    }
                }
                // Reads indexes 0..11 of status.Inputs. The cache is updated on every status,
                // whether or not an event is raised. For example, with mode not Sw and the cache
                // at 0, a value of 1 raises (input, mode, 1, 0).
                for (var index = 0; index < 12; index++)
                {
                    var value = status.Inputs[index];
                    var previous = state.Inputs[index];
                    var mode = module.InputModes[index];
                    state.Inputs[index] = value;
                    // O primeiro status nao e evento. No modo Sw cada status com a
                    // entrada ativa e evento; nos outros, so as mudancas.
                    if (!first && (mode == InputMode.Sw ? value != 0 : value != previous))
                        inputChanges.Add((index + 1, mode, value, previous));
                }
            }
            // Raised after the lock is released, outputs first and then inputs, in index order.
            foreach (var change in outputChanges)
                OutputChanged?.Invoke(slot, change.Output, change.Level);
            foreach (var change in inputChanges)
                InputChanged?.Invoke(slot, change.Input, change.Mode, change.Status, change.Previous);
            // ModuleStateChanged is raised once per connection, when the first status arrives.
            if (first)
                ModuleStateChanged?.Invoke(slot);
        }

        public void Dispose()
        {
            List<McLink> links;
            lock (_lock)
            {
                // Makes later Configure and StartLinks calls return without creating links. The
                // links are disposed outside the lock.
                _disposed = true;
                links = _links.Values.ToList();
                _links.Clear();
            }
            foreach (var link in links)
                link.Dispose();
        }
    }
}
