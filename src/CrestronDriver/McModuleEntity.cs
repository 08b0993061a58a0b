/*
 * Exposes one wired module slot of a controller as a driver entity, with twelve input labels,
 * per-input type selectors and setters, a curtain count, status text, and events for physical
 * input changes. ApplyModule copies a module snapshot into the entity and refreshes labels,
 * selector values, the event set and status; UpdateStatus reads the live state that Controller
 * holds for the same slot. ApplyInput takes one reported input change, updates that input's label
 * and the summary, and raises the event whose id EventId builds. Refresh clears the cached labels
 * and event key, rebuilds the selectors if the language changed, and then reapplies the module.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using EvvoNia.SyteRix.Core;

namespace EvvoNia.SyteRix.CrestronDriver
{
    /// <summary>
    /// A wired module: the 12 inputs (pulse / switch), the curtain count
    /// and the physical input events.
    /// </summary>
    internal sealed class McModuleEntity : McChildEntity
    {
        /// <summary>
        /// Indexed from 0 for input 1. _inLabels holds the label text last notified, and _inLast
        /// holds the last event text shown in parentheses after it.
        /// </summary>
        private readonly string[] _inLabels = new string[12];
        private readonly string[] _inLast = new string[12];
        /// <summary>Physical input events, by id.</summary>
        private readonly Dictionary<string, ManuallyRaisedEventInstance> _events =
            new Dictionary<string, ManuallyRaisedEventInstance>();

        private McModule _module;
        /// <summary>
        /// Holds the comma-joined numeric input modes the current event set was built for. Empty
        /// means no set has been built yet.
        /// </summary>
        private string _eventsKey = string.Empty;
        /// <summary>
        /// Holds the language the selector lists were last built in, and is null before the first
        /// build.
        /// </summary>
        private string _selectorsLanguage;
        private string _moduleStatus;
        private string _moduleInfo;
        private string _inputsSummary;

        public McModuleEntity(string controllerId, McModule module, McPlatformDriver platform,
            DriverImplementationResources resources, string dataDir)
            : base(controllerId, module.Slot, "module", platform, resources, dataDir)
        {
            _module = module;

            for (int i = 0; i < 12; i++)
            {
                _inLabels[i] = string.Empty;
                _inLast[i] = string.Empty;
                // A for-loop variable is shared by every lambda that captures it, so each closure
                // needs its own copy of the index.
                int index = i;
                string n = (i + 1).ToString(CultureInfo.InvariantCulture);
                AddProperty(this, "in" + n + "Label",
                    DynamicDefinitions.Text(e => ((McModuleEntity)e)._inLabels[index]));
                // The setter passes index + 1 because SetInputMode and Controller work with
                // 1-based input numbers.
                AddCommand(this, "setIn" + n + "Type",
                    DynamicDefinitions.Setter("setIn" + n + "Type", v => SetInputMode(index + 1, v)));
            }

            AddProperty(this, "blindCount", DynamicDefinitions.Number(
                "Curtains", 0, 8, 1, string.Empty, e => ((McModuleEntity)e)._module.Blinds));
            // Builds the selectors before ApplyModule so the inNType properties are registered
            // before their values are notified.
            BuildSelectors();
            ApplyModule(module);
        }

        protected override bool AlwaysOnline { get { return true; } }

        [EntityProperty(Id = "moduleStatus", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ModuleStatus { get { return _moduleStatus; } private set { Set("moduleStatus", value, ref _moduleStatus); } }

        [EntityProperty(Id = "moduleInfo", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ModuleInfo { get { return _moduleInfo; } private set { Set("moduleInfo", value, ref _moduleInfo); } }

        [EntityProperty(Id = "inputsSummary", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string InputsSummary { get { return _inputsSummary; } private set { Set("inputsSummary", value, ref _inputsSummary); } }

        internal string InputLabel(int input) { return _inLabels[input - 1]; }

        /// <summary>Ids of the physical input events.</summary>
        internal IEnumerable<string> EventIds { get { return _events.Keys.ToList(); } }

        [EntityCommand(Id = "setBlindCount", FriendlyName = "Set Curtain Count")]
        public void SetBlindCount([EntityParameter(Id = "value", Type = DriverEntityValueType.Integer)] double value)
        {
            // Rounds to the nearest integer using banker's rounding, so 2.5 becomes 2 and 3.5
            // becomes 4.
            Controller.SetBlindCount(Slot, (int)Math.Round(value));
        }

        /// <summary>Re-checks the module now.</summary>
        [EntityCommand(Id = "refreshModule", FriendlyName = "Refresh Module")]
        [EntityCommandMetadata(Programmable = true)]
        public void RefreshModule() { Controller.Refresh(Slot); }

        private void SetInputMode(int input, string value)
        {
            InputMode mode;
            // Text must name an InputMode member, and null is treated as empty, which fails. On
            // failure, Refresh re-sends the current values so the UI drops the rejected choice.
            if (Enum.TryParse(value ?? string.Empty, out mode)) Controller.SetInputMode(Slot, input, mode);
            else Refresh();
        }

        public void ApplyModule(McModule module)
        {
            _module = module;
            DeviceLabel = module.Name;
            for (int i = 0; i < 12; i++)
            {
                SetInputLabel(i);
                // Sends the enum member name, which matches the selector keys built in
                // BuildSelectors.
                Notify("in" + (i + 1).ToString(CultureInfo.InvariantCulture) + "Type",
                    module.InputModes[i].ToString());
            }
            Notify("blindCount", module.Blinds);
            UpdateEvents();
            UpdateStatus();
        }

        public void UpdateStatus()
        {
            McModuleState state = Controller.State(Slot);
            // A null state counts as offline, and the firmware and inputs summary are then null or
            // empty.
            bool online = state != null && state.Online;
            SetOnline(online);
            ModuleStatus = S.ModuleStatus(online, _module.Ip);
            ModuleInfo = S.ModuleInfo(_module, state == null ? null : state.Firmware);
            InputsSummary = state == null ? string.Empty : S.InputsSummary(state.Inputs);
            TileStatus = ModuleStatus;
        }

        public void ApplyInput(int input, InputMode mode, int value)
        {
            // Inputs outside 1 to 12 are ignored.
            if (input < 1 || input > 12) return;
            _inLast[input - 1] = S.InputEvent(mode, value);
            SetInputLabel(input - 1);
            McModuleState state = Controller.State(Slot);
            if (state != null) InputsSummary = S.InputsSummary(state.Inputs);
            ManuallyRaisedEventInstance ev;
            // Only ids for each input's configured mode exist. A change reported in the other mode
            // therefore matches no event, but the label and summary have already been updated.
            if (_events.TryGetValue(EventId(input, mode, value), out ev))
            {
                // A failing event is logged and not rethrown, so one bad handler cannot stop the
                // caller's processing.
                try { ev.RaiseEvent(null); }
                catch (Exception e) { Platform.LogError("Evento da entrada falhou: " + e.Message); }
            }
        }

        public override void Refresh()
        {
            base.Refresh();
            // Clearing the key forces UpdateEvents to rebuild the events. Because the key is then
            // empty, that rebuild does not raise a definition change by itself.
            _eventsKey = string.Empty;
            for (int i = 0; i < 12; i++)
            {
                _inLast[i] = string.Empty;
                // Null never equals a built label, so SetInputLabel re-notifies all twelve labels
                // without the old event suffix.
                _inLabels[i] = null;
            }
            // The definition is republished only when the language actually changed and the entity
            // has started.
            if (BuildSelectors() && Started) RaiseDefinitionChangedEvent();
            ApplyModule(_module);
        }

        private void SetInputLabel(int i)
        {
            // For example, if input 4's last event text is "Hold", the label is the base label for
            // input 4 followed by " (Hold)".
            string label = S.InputLabel(i + 1)
                + (string.IsNullOrEmpty(_inLast[i]) ? string.Empty : " (" + _inLast[i] + ")");
            // Skips the notify when the text is unchanged.
            if (_inLabels[i] == label) return;
            _inLabels[i] = label;
            Notify("in" + (i + 1).ToString(CultureInfo.InvariantCulture) + "Label", label);
        }

        /// <summary>Rebuilds the selector lists in the active language.
        /// Returns <c>false</c> when the language is unchanged or on the
        /// first build, <c>true</c> when the lists were replaced.</summary>
        private bool BuildSelectors()
        {
            string lang = S.IsPortuguese ? "pt" : "en";
            if (_selectorsLanguage == lang) return false;
            // The first build, made from the constructor, returns false, so no definition change
            // is raised before the entity is published.
            bool first = _selectorsLanguage == null;
            _selectorsLanguage = lang;

            // Each selector option's key is the enum member name and its display text is the
            // localized mode name.
            List<KeyValuePair<string, string>> values = Enum.GetValues(typeof(InputMode)).Cast<InputMode>()
                .Select(t => new KeyValuePair<string, string>(t.ToString(), S.InputModeName(t))).ToList();
            using (DefinitionLock.Enter())
            {
                for (int i = 0; i < 12; i++)
                {
                    int index = i;
                    AddProperty(this, "in" + (i + 1).ToString(CultureInfo.InvariantCulture) + "Type",
                        DynamicDefinitions.Selector(
                            "Input " + (i + 1).ToString(CultureInfo.InvariantCulture), values,
                            e => ((McModuleEntity)e)._module.InputModes[index].ToString()));
                }
            }
            return !first;
        }

        private void UpdateEvents()
        {
            // Reduces the twelve modes to one string, so any change of any input's mode changes
            // the key and triggers a rebuild.
            string key = string.Join(",", _module.InputModes.Select(t => ((int)t).ToString(CultureInfo.InvariantCulture)));
            if (key == _eventsKey) return;
            // A definition change is raised only when an existing set is replaced, not on the
            // first build.
            bool replaced = _eventsKey.Length > 0;
            _eventsKey = key;
            using (DefinitionLock.Enter())
            {
                // RemoveEvent does not modify _events, so iterating its keys here is allowed; the
                // dictionary is cleared afterwards.
                foreach (string id in _events.Keys) RemoveEvent(id);
                _events.Clear();
                for (int i = 0; i < 12; i++)
                {
                    int input = i + 1;
                    string n = input.ToString(CultureInfo.InvariantCulture);
                    // Pulse inputs get Click and Hold events. Every other mode gets Closed and
                    // Open events under Interruptor ids.
                    if (_module.InputModes[i] == InputMode.Pulsador)
                    {
                        AddInputEvent(EventId(input, InputMode.Pulsador, 1), "Input " + n + " Click");
                        AddInputEvent(EventId(input, InputMode.Pulsador, 2), "Input " + n + " Hold");
                    }
                    else
                    {
                        AddInputEvent(EventId(input, InputMode.Interruptor, 1), "Input " + n + " Closed");
                        AddInputEvent(EventId(input, InputMode.Interruptor, 0), "Input " + n + " Open");
                    }
                }
            }
            if (replaced && Started) RaiseDefinitionChangedEvent();
        }

        private void AddInputEvent(string id, string friendlyName)
        {
            ManuallyRaisedEventInstance ev = DynamicDefinitions.Event(id, friendlyName);
            AddEvent(this, id, ev);
            // Keeps the instance so ApplyInput can raise it later.
            _events[id] = ev;
        }

        /// <summary>Id of the physical event for an input change; the driver
        /// raises it when a module reports that change.</summary>
        internal static string EventId(int input, InputMode mode, int value)
        {
            string n = input.ToString(CultureInfo.InvariantCulture);
            // For pulse mode, a value of 2 maps to Hold and any other value maps to Click. For
            // example, input 3 with value 2 gives "input3Hold".
            if (mode == InputMode.Pulsador) return "input" + n + (value == 2 ? "Hold" : "Click");
            // For other modes, any non-zero value means Closed. For example, input 3 with value 5
            // gives "input3Closed", and with value 0 gives "input3Open".
            return "input" + n + (value != 0 ? "Closed" : "Open");
        }
    }
}
