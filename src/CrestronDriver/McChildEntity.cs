/*
 * Models the driver entities that sit on one module slot of a controller: a shared base and a
 * light entity that drives one dimmer or relay output. The base loads a UI definition, registers
 * the extension commands and label properties, and gates change notifications. Values set before
 * Start are stored silently in backing fields, then pushed by Start and Refresh. The light turns
 * commands into controller calls and publishes the expected level at once, falling back to Resync,
 * which rereads the controller, when a call fails or Blocked refuses it. SetLevel values are
 * debounced by a one-shot timer that FlushLevel drains under a lock.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using EvvoNia.SyteRix.Core;

namespace EvvoNia.SyteRix.CrestronDriver
{
    /// <summary>
    /// Base of the entities that belong to one module slot of the controller.
    /// </summary>
    internal abstract class McChildEntity : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// Loaded once in the constructor and never null afterwards, because a missing definition
        /// makes the constructor throw.
        /// </summary>
        private readonly UiDefinitionProperty _uiDefinition;
        private bool _isOnline;
        private bool _isReady;
        private string _deviceLabel;
        private string _tileStatus;

        protected McChildEntity(string controllerId, int slot, string uiFolder,
            McPlatformDriver platform,
            DriverImplementationResources resources, string driverDataDirectoryPath)
            : base(controllerId)
        {
            Slot = slot;
            Platform = platform;

            string uiPath = Path.Combine(driverDataDirectoryPath, uiFolder);
            // An entity cannot be built without its UI folder under the driver data directory; a
            // missing folder raises InvalidOperationException naming the path.
            _uiDefinition = UiDefinitionProperty.LoadFromDirectoryIfExists(uiPath, resources.InitLogger, (LogEntryLevel)1000)
                ?? throw new InvalidOperationException("UiDefinition not found at '" + uiPath + "'.");

            base.AddProperty(this, "extension:uiDefinition", _uiDefinition);
            base.AddCommand(this, "extension:doCommand",
                new ExtensionDoCommandExecutor(GetCommand, resources.Logger));
            base.AddCommand(this, "extension:setPropertyValue",
                new ExtensionSetPropertyValueExecutor(GetCommand, resources.Logger));

            // The strings are passed as a delegate rather than a value, so LabelProperties can
            // read Platform.Strings when it runs instead of using a copy taken here.
            LabelProperties.Register(
                (id, property) => base.AddProperty(this, id, property),
                () => Platform.Strings);
        }

        protected McPlatformDriver Platform { get; }

        public int Slot { get; }

        protected McController Controller => Platform.Controller;

        protected Strings S => Platform.Strings;

        /// <summary>
        /// Starts true, so every Set during construction only updates the field; Start clears it,
        /// and nothing in this file sets it back.
        /// </summary>
        protected bool Suppress { get; set; } = true;

        protected bool Started { get; private set; }

        /// <summary>
        /// When a subclass returns true, Start and SetOnline report online whatever the controller
        /// says about the slot.
        /// </summary>
        protected virtual bool AlwaysOnline => false;

        [EntityProperty(Id = "onlineIndicator:isOnline", Type = DriverEntityValueType.Boolean)]
        public bool OnlineIndicatorIsOnline
        {
            get => _isOnline;
            private set => Set("onlineIndicator:isOnline", value, ref _isOnline);
        }

        [EntityProperty(Id = "readyIndicator:isReady", Type = DriverEntityValueType.Boolean)]
        public bool ReadyIndicatorIsReady
        {
            get => _isReady;
            private set => Set("readyIndicator:isReady", value, ref _isReady);
        }

        [EntityProperty(Id = "deviceLabel", FriendlyName = "Device Label",
            Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DeviceLabel
        {
            get => _deviceLabel;
            protected set => Set("deviceLabel", value, ref _deviceLabel);
        }

        [EntityProperty(Id = "tileStatus", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TileStatus
        {
            get => _tileStatus;
            protected set => Set("tileStatus", value, ref _tileStatus);
        }

        public void Start()
        {
            Started = true;
            // Suppress is cleared before the indicators are set; otherwise the ready and online
            // changes would be stored without reaching the platform.
            Suppress = false;
            ReadyIndicatorIsReady = true;
            OnlineIndicatorIsOnline = AlwaysOnline || Controller.IsOnline(Slot);

            // The UI definition is not a Set-backed property, so it is pushed here explicitly once
            // notifications are live.
            DriverEntityValue? uiValue = _uiDefinition.GetValue(null, null);
            if (uiValue.HasValue)
            {
                base.NotifyPropertyChanged("extension:uiDefinition", uiValue.Value);
            }

            Refresh();
        }

        public virtual void Stop()
        {
            // Suppress stays false after Stop, so both false values are notified if they differ
            // from the stored ones.
            ReadyIndicatorIsReady = false;
            OnlineIndicatorIsOnline = false;
        }

        public void SetOnline(bool online)
        {
            OnlineIndicatorIsOnline = AlwaysOnline || online;
        }

        public virtual void Refresh()
        {
            LabelProperties.NotifyAll(base.NotifyPropertyChanged, S);
        }

        /// <summary>
        /// Returns true when the platform is unlicensed, logging each refused command; callers then
        /// resync or just return.
        /// </summary>
        protected bool Blocked()
        {
            if (Platform.IsLicensed) return false;

            Platform.LogInfo(ControllerId + ": comando ignorado (licença)");
            return true;
        }

        protected void Set(string id, string value, ref string field)
        {
            // Null becomes an empty string, so null and "" compare equal under the ordinal check
            // and assigning null to an empty field sends nothing.
            value = value ?? string.Empty;
            if (string.Equals(field, value, StringComparison.Ordinal)) return;

            field = value;
            if (!Suppress) base.NotifyPropertyChanged(id, new DriverEntityValue(value));
        }

        protected void Set(string id, bool value, ref bool field)
        {
            if (field == value) return;

            field = value;
            if (!Suppress) base.NotifyPropertyChanged(id, new DriverEntityValue(value));
        }

        protected void Set(string id, double value, ref double field)
        {
            // double.Equals treats NaN as equal to NaN, unlike ==, so repeating NaN does not
            // notify.
            if (field.Equals(value)) return;

            field = value;
            if (!Suppress) base.NotifyPropertyChanged(id, new DriverEntityValue(value));
        }

        /// <summary>
        /// Unlike Set, these send even when the value is unchanged, and are used to re-push values
        /// whose field already matches.
        /// </summary>
        protected void Notify(string id, string value)
        {
            if (!Suppress) base.NotifyPropertyChanged(id, new DriverEntityValue(value ?? string.Empty));
        }

        protected void Notify(string id, bool value)
        {
            if (!Suppress) base.NotifyPropertyChanged(id, new DriverEntityValue(value));
        }

        protected void Notify(string id, double value)
        {
            if (!Suppress) base.NotifyPropertyChanged(id, new DriverEntityValue(value));
        }
    }

    /// <summary>
    /// Dimmer or relay output of a wired module - a light.
    /// </summary>
    internal sealed class McLightEntity : McChildEntity
    {
        public McLightEntity(string controllerId, McModule module, int output,
            McPlatformDriver platform,
            DriverImplementationResources resources, string dataDir)
            : base(controllerId, module.Slot, "light", platform, resources, dataDir)
        {
            Output = output;
            // Only the Dimmer kind is dimmable; any other module kind is handled as a relay.
            _dimmable = module.Kind == ModuleKind.Dimmer;
            _moduleName = module.Name;

            // Created disarmed; SetLevel arms it as a one-shot and CancelPending disarms it.
            _levelTimer = new System.Threading.Timer(_ => FlushLevel(), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

            // Level is registered dynamically as a 0 to 100 number with step 1, read from _level
            // through a cast of the entity.
            base.AddProperty(this, "level",
                DynamicDefinitions.Number("Level", 0, 100, 1, "%",
                    entity => ((McLightEntity)entity)._level));

            // Read while Suppress is still true, so this initial state produces no notifications
            // until Start.
            _level = Controller.Level(Slot, output);
            _isOn = _level > 0;
            UpdateLabels();
        }

        private readonly System.Threading.Timer _levelTimer;
        private readonly bool _dimmable;
        private double _level;
        /// <summary>
        /// Latest debounced level not yet sent; while it has a value, ApplyLevel ignores reports
        /// from the module.
        /// </summary>
        private double? _pendingLevel;
        private readonly object _pendingLock = new object();
        private bool _isOn;
        private string _moduleName;
        private string _tileIcon;
        private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(250);

        public int Output { get; }

        public double Level => _level;

        [EntityProperty(Id = "isOn", FriendlyName = "On",
            Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsOn
        {
            get => _isOn;
            private set => Set("isOn", value, ref _isOn);
        }

        [EntityProperty(Id = "tileIcon", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TileIcon
        {
            get => _tileIcon;
            private set => Set("tileIcon", value, ref _tileIcon);
        }

        [EntityProperty(Id = "isDimmable", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsDimmable => _dimmable;

        [EntityProperty(Id = "isRelay", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsRelay => !_dimmable;

        /// <summary>Liga ou desliga a saída.</summary>
        [EntityCommand(Id = "setIsOn", FriendlyName = "Set On")]
        public void SetIsOn([EntityParameter(Id = "value", Type = DriverEntityValueType.Boolean)] bool value)
        {
            if (Blocked())
            {
                // A refused command resyncs so a UI that already shows the requested state goes
                // back to the controller's state.
                Resync();
                return;
            }

            if (value) TurnOn();
            else
                TurnOff();
        }

        /// <summary>
        /// Define o nível. O valor é agrupado (debounce) e enviado ao módulo ao fim de
        /// 250 ms sem novos valores.
        /// </summary>
        [EntityCommand(Id = "setLevel", FriendlyName = "Set Level")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetLevel([EntityParameter(Id = "value", Type = DriverEntityValueType.Decimal)] double value)
        {
            if (Blocked())
            {
                Resync();
                return;
            }

            // Rounded then clamped: 150.4 gives 100, -3 gives 0, 42.6 gives 43; Math.Round rounds
            // halves to even, so 42.5 gives 42.
            value = Math.Max(0, Math.Min(100, Math.Round(value)));

            if (!_dimmable)
            {
                // A relay has no levels, so any value above 0, even 1, switches it fully on.
                if (value > 0) TurnOn();
                else
                    TurnOff();
                return;
            }

            // The level is published at once, and each call restarts the 250 ms timer, so values
            // 10, 20, 30 sent in quick succession send only 30, 250 ms after the last.
            lock (_pendingLock) _pendingLevel = value;
            PublishLevel(value);
            _levelTimer.Change(Debounce, System.Threading.Timeout.InfiniteTimeSpan);
        }

        /// <summary>Liga a saída.</summary>
        [EntityCommand(Id = "turnOn", FriendlyName = "On")]
        [EntityCommandMetadata(Programmable = true)]
        public void TurnOn()
        {
            // Dropping the pending level first keeps a later FlushLevel from overriding this on or
            // off.
            CancelPending();
            if (Blocked())
            {
                Resync();
                return;
            }

            PublishLevel(100);
            // The optimistic level stays only if SetOutput succeeds; on false, Resync restores the
            // controller's level.
            if (!Controller.SetOutput(Slot, Output, true)) Resync();
        }

        /// <summary>Desliga a saída.</summary>
        [EntityCommand(Id = "turnOff", FriendlyName = "Off")]
        [EntityCommandMetadata(Programmable = true)]
        public void TurnOff()
        {
            CancelPending();
            if (Blocked())
            {
                Resync();
                return;
            }

            PublishLevel(0);
            if (!Controller.SetOutput(Slot, Output, false)) Resync();
        }

        /// <summary>Inverte o estado.</summary>
        [EntityCommand(Id = "toggle", FriendlyName = "Toggle")]
        [EntityCommandMetadata(Programmable = true)]
        public void Toggle()
        {
            CancelPending();
            if (Blocked())
            {
                Resync();
                return;
            }

            // Nothing is published here; the new state arrives later through ApplyLevel or a
            // resync.
            Controller.Toggle(Slot, Output);
        }

        /// <summary>
        /// <para>Vai ao nível com rampa.</para>
        /// </summary>
        [EntityCommand(Id = "setLevelWithRamp", FriendlyName = "Set Level With Ramp")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetLevelWithRamp(
            [EntityParameter(Id = "level", Type = DriverEntityValueType.Decimal)] double level,
            [EntityParameter(Id = "rampSeconds", Type = DriverEntityValueType.Decimal)] double rampSeconds)
        {
            CancelPending();
            // A refused ramp returns without a resync, so nothing is published.
            if (Blocked()) return;

            level = Math.Max(0, Math.Min(100, Math.Round(level)));
            // On a relay any nonzero level is published as 100, while the requested level itself,
            // for example 40, is still sent; negative ramp times are sent as 0.
            PublishLevel(_dimmable || level == 0 ? level : 100);
            if (!Controller.SetLevel(Slot, Output, (int)level, Math.Max(0, rampSeconds))) Resync();
        }

        /// <summary>Liga, aguarda e desliga.</summary>
        [EntityCommand(Id = "pulse", FriendlyName = "Pulse")]
        [EntityCommandMetadata(Programmable = true)]
        public void Pulse([EntityParameter(Id = "milliseconds", Type = DriverEntityValueType.Decimal)] double milliseconds)
        {
            if (Blocked()) return;

            // Durations under 100 ms become 100, and fractions are truncated, so 250.9 gives 250.
            int ms = (int)Math.Max(100, milliseconds);
            if (Controller.SetOutput(Slot, Output, true))
            {
                // The off command runs in a continuation after the delay; its result is not
                // checked and no state is published for the pulse.
                Task.Delay(ms).ContinueWith(_ => Controller.SetOutput(Slot, Output, false));
            }
        }

        /// <summary>Nível vindo do módulo - não ecoa como comando.</summary>
        public void ApplyLevel(int level)
        {
            // Module reports are dropped while a debounced level waits, so the slider does not
            // jump back to the old value before the flush.
            if (_pendingLevel.HasValue) return;
            PublishLevel(level);
        }

        public void ApplyModule(McModule module)
        {
            _moduleName = module.Name;
            UpdateLabels();
        }

        public override void Refresh()
        {
            // Labels first, then the fixed dimmable and relay flags, then a full resync from the
            // controller.
            base.Refresh();
            UpdateLabels();
            // These properties have no Set-backed field, so Notify is the only way they are
            // resent.
            Notify("isDimmable", _dimmable);
            Notify("isRelay", !_dimmable);
            Resync();
        }

        private void UpdateLabels()
        {
            DeviceLabel = _moduleName + " - " + S.OutputLabel(Output);
            UpdateTile();
        }

        private void Resync()
        {
            _level = Controller.Level(Slot, Output);
            // The level is written directly and notified even when unchanged, which restores a UI
            // that showed a rejected value.
            Notify("level", _level);
            IsOn = _level > 0;
            // The IsOn setter only notifies on change, so Notify resends it for the same reason.
            Notify("isOn", _isOn);
            UpdateTile();
        }

        private void PublishLevel(double level)
        {
            // Level is notified only when it changes, but IsOn and the tile are recomputed on
            // every call.
            if (!_level.Equals(level))
            {
                _level = level;
                Notify("level", level);
            }

            IsOn = level > 0;
            UpdateTile();
        }

        private void UpdateTile()
        {
            TileIcon = _isOn ? "icLightsOnRegular" : "icLightsOffRegular";
            if (!_isOn)
            {
                TileStatus = S.Off;
                return;
            }

            // For example, a dimmer at 43 shows S.Percent(43) and a relay that is on shows S.On.
            TileStatus = _dimmable ? S.Percent(_level) : S.On;
        }

        private void CancelPending()
        {
            _pendingLevel = null;
            // Disarming the timer stops a canceled value from being sent; if the callback already
            // fired, it finds null and returns.
            _levelTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }

        private void FlushLevel()
        {
            // Runs on the timer thread. The value is read and cleared under the lock before sending,
            // so a newer SetLevel during the send starts a fresh pending value and is not wiped.
            double? pending;
            lock (_pendingLock)
            {
                pending = _pendingLevel;
                _pendingLevel = null;
            }
            // Null when CancelPending or an earlier flush cleared the value after the timer was
            // armed.
            if (!pending.HasValue) return;
            // The value was rounded in SetLevel, so the int cast is exact; null is passed for the
            // ramp time.
            if (!Controller.SetLevel(Slot, Output, (int)pending.Value, null)) Resync();
        }

        public override void Dispose()
        {
            // The timer belongs to this entity and is released here before base disposal.
            _levelTimer.Dispose();
            base.Dispose();
        }
    }
}
