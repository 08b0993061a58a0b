/*
 * Exposes one blind channel of a module as a child entity with position, isOpen, tile icon and
 * info properties. Open, close, toggle and stop go straight to McController.SetBlind or StopBlind,
 * and reports come back through ApplyPosition. Slider values from SetPosition are debounced: only
 * the last value within 400 ms is sent, by FlushPosition on the timer thread. While a value is
 * pending, incoming reports are ignored so the slider does not jump back. A blocked command or a
 * failed send calls Resync, which reloads the controller's cached position and renotifies it.
 */
using System;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using EvvoNia.SyteRix.Core;

namespace EvvoNia.SyteRix.CrestronDriver
{
    /// <summary>Persiana de um modulo, exposta como entidade filha.</summary>
    internal sealed class McShadeEntity : McChildEntity
    {
        private readonly Timer _positionTimer;
        private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(400);
        private double _position;
        /// <summary>
        /// Not null while a slider value is waiting for the timer; ApplyPosition ignores reports
        /// during that time.
        /// </summary>
        private double? _pending;
        private readonly object _pendingLock = new object();
        /// <summary>Ha leitura valida da posicao.</summary>
        private bool _known;
        private bool _isOpen;
        private string _moduleName;
        private string _tileIcon;
        private string _blindInfo;

        public McShadeEntity(string controllerId, McModule module, int channel, McPlatformDriver platform, DriverImplementationResources resources, string dataDir)
            : base(controllerId, module.Slot, "shade", platform, resources, dataDir)
        {
            Channel = channel;
            _moduleName = module.Name;
            // The timer is created stopped; SetPosition arms it as a one-shot.
            _positionTimer = new Timer(_ => FlushPosition(), null, Timeout.Infinite, Timeout.Infinite);
            AddProperty(this, "position", DynamicDefinitions.Number("Position", 0, 100, 1, "%", entity => ((McShadeEntity)entity)._position));
            // Starts from the controller's cached report. An unknown position shows as 0, and
            // _known is left false.
            var known = Controller.BlindPosition(Slot, channel);
            _known = known.HasValue;
            _position = known ?? 0;
            _isOpen = _position > 0;
            UpdateLabels();
        }

        public int Channel { get; }
        public double Position => _position;

        [EntityProperty(Id = "isOpen", FriendlyName = "Open", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsOpen { get => _isOpen; private set => Set("isOpen", value, ref _isOpen); }

        [EntityProperty(Id = "tileIcon", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TileIcon { get => _tileIcon; private set => Set("tileIcon", value, ref _tileIcon); }

        [EntityProperty(Id = "blindInfo", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string BlindInfo { get => _blindInfo; private set => Set("blindInfo", value, ref _blindInfo); }

        [EntityCommand(Id = "setIsOpen", FriendlyName = "Set Open")]
        public void SetIsOpen([EntityParameter(Id = "value", Type = DriverEntityValueType.Boolean)] bool value)
        {
            if (value)
                Open();
            else
                Close();
        }

        [EntityCommand(Id = "setPosition", FriendlyName = "Set Position")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetPosition([EntityParameter(Id = "value", Type = DriverEntityValueType.Decimal)] double value)
        {
            if (Blocked())
            {
                Resync();
                return;
            }
            // Clamped and rounded. For example, 104.6 becomes 100 and 42.4 becomes 42.
            lock (_pendingLock) _pending = Math.Max(0, Math.Min(100, Math.Round(value)));
            // Each call restarts the countdown, so a run of slider moves sends only the last value
            // after 400 ms without moves.
            _positionTimer.Change(Debounce, Timeout.InfiniteTimeSpan);
        }

        [EntityCommand(Id = "open", FriendlyName = "Open")]
        [EntityCommandMetadata(Programmable = true)]
        public void Open() => MoveTo(100);

        [EntityCommand(Id = "close", FriendlyName = "Close")]
        [EntityCommandMetadata(Programmable = true)]
        public void Close() => MoveTo(0);

        [EntityCommand(Id = "stop", FriendlyName = "Stop")]
        [EntityCommandMetadata(Programmable = true)]
        public void StopMotion()
        {
            // The pending slider value is dropped first, so it cannot restart motion after the
            // stop.
            CancelPending();
            if (Blocked())
                return;
            Controller.StopBlind(Slot, Channel);
        }

        [EntityCommand(Id = "toggle", FriendlyName = "Toggle")]
        [EntityCommandMetadata(Programmable = true)]
        public void Toggle() => MoveTo(_known && _position > 0 ? 0 : 100);

        public void ApplyPosition(int position)
        {
            // Reports are dropped while a slider value is pending, so the older device position
            // cannot overwrite what the user just set.
            if (_pending != null)
                return;
            _known = true;
            if (!_position.Equals((double)position))
            {
                _position = position;
                Notify("position", _position);
            }
            IsOpen = position > 0;
            UpdateTile();
        }

        public void ApplyModule(McModule module)
        {
            _moduleName = module.Name;
            UpdateLabels();
        }

        public override void Refresh()
        {
            base.Refresh();
            UpdateLabels();
            // Refresh also renotifies the cached position, even when it did not change.
            Resync();
        }

        private void MoveTo(double position)
        {
            // A direct move replaces any debounced slider value.
            CancelPending();
            if (Blocked())
            {
                Resync();
                return;
            }
            // A failed send (no link or no MAC) puts the shown position back to the last reported
            // one.
            if (!Controller.SetBlind(Slot, Channel, (int)position))
                Resync();
        }

        private void FlushPosition()
        {
            // Runs on a thread-pool thread when the timer fires; the value is taken and cleared
            // under the lock before sending, so reports are applied again from here on and a newer
            // slider value is not wiped.
            double? value;
            lock (_pendingLock)
            {
                value = _pending;
                _pending = null;
            }
            if (value != null && !Controller.SetBlind(Slot, Channel, (int)value.Value))
                Resync();
        }

        private void CancelPending()
        {
            _pending = null;
            // Stopping the timer keeps FlushPosition from sending the cancelled value.
            _positionTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void Resync()
        {
            var known = Controller.BlindPosition(Slot, Channel);
            _known = known.HasValue;
            _position = known ?? 0;
            // Both properties are notified even when unchanged, so the UI snaps back after a
            // rejected command.
            Notify("position", _position);
            IsOpen = _position > 0;
            Notify("isOpen", _isOpen);
            UpdateTile();
        }

        private void UpdateLabels()
        {
            DeviceLabel = _moduleName + " - " + S.BlindLabel(Channel);
            BlindInfo = S.BlindInfo(Channel);
            UpdateTile();
        }

        private void UpdateTile()
        {
            // 100 or more shows open and 0 or less shows closed; anything in between, or an
            // unknown position, shows semi-open.
            TileIcon = _known ? _position >= 100 ? "icShadesOpen" : _position <= 0 ? "icShadesClosed" : "icShadesSemiOpen" : "icShadesSemiOpen";
            // Passes null when no report is known.
            TileStatus = S.BlindPosition(_known ? (int?)(int)_position : null);
        }

        public override void Dispose()
        {
            // The timer is disposed before the base, which stops further flushes from the timer
            // thread.
            _positionTimer.Dispose();
            base.Dispose();
        }
    }
}
