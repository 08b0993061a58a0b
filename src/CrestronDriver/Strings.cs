/*
 * Produces every text shown to users, in the language chosen at construction. Each member picks
 * between a Portuguese and an English literal through T, so a language change means building a new
 * instance.
 */
using System.Globalization;
using System.Linq;
using EvvoNia.SyteRix.Core;

namespace EvvoNia.SyteRix.CrestronDriver
{
    /// <summary>Texts shown by the entities, in Portuguese or English.</summary>
    internal sealed class Strings
    {
        public Strings(bool portuguese)
        {
            IsPortuguese = portuguese;
        }

        public bool IsPortuguese { get; }

        public string On => T("Ligado", "On");
        public string Off => T("Desligado", "Off");

        /// <summary>
        /// Format "0" rounds to a whole number, so 42.6 gives "43%".
        /// </summary>
        public string Percent(double value) => value.ToString("0", CultureInfo.InvariantCulture) + "%";

        public string OutputLabel(int output) => T("Saída ", "Output ") + output;
        public string InputLabel(int input) => T("Entrada ", "Input ") + input;
        /// <summary>
        /// Curtain labels count from 1, while BlindInfo also shows the raw channel: channel 0 reads
        /// "Curtain 1, channel 0".
        /// </summary>
        public string BlindLabel(int channel) => T("Cortina ", "Curtain ") + (channel + 1);
        public string BlindInfo(int channel) => BlindLabel(channel) + T(", canal ", ", channel ") + channel;

        public string BlindPosition(int? percent)
        {
            // Null means the position is unknown. At or below 0 reads closed, at or above 100
            // reads open, and 40 reads "Open 40%".
            if (!percent.HasValue)
                return T("Posição desconhecida", "Position unknown");
            if (percent <= 0)
                return T("Fechada", "Closed");
            return percent >= 100 ? T("Aberta", "Open") : T("Aberta ", "Open ") + Percent(percent.Value);
        }

        public string ModuleStatus(bool online, string ip) => (online ? T("Conectado", "Online") : T("Desconectado", "Offline")) + " (" + ip + ")";

        public string ModuleInfo(McModule module, string firmware)
        {
            // Zero outputs is shown as an unknown kind with no output count.
            var kind = module.Outputs == 0
                ? T("tipo desconhecido", "unknown kind")
                : (module.Kind == ModuleKind.Dimmer ? "Dimmer" : T("Relé", "Relay")) + ", " + module.Outputs + T(" saídas", " outputs");
            return kind + " · MAC " + (string.IsNullOrEmpty(module.Mac) ? "?" : module.Mac)
                + " · firmware " + (string.IsNullOrEmpty(firmware) ? "?" : firmware);
        }

        /// <summary>"1:0 2:1 ..."; an unknown input shows "?".</summary>
        public string InputsSummary(int[] inputs) => string.Join(" ", inputs.Select((value, index) => (index + 1) + ":" + (value < 0 ? "?" : value.ToString(CultureInfo.InvariantCulture))));

        public string InputEvent(InputMode mode, int value)
        {
            // Push-button values: 2 is hold, 1 is click and anything else is released. Other modes
            // treat any nonzero value as closed.
            if (mode == InputMode.Pulsador)
                return value == 2 ? T("Segurar", "Hold") : value == 1 ? T("Clique", "Click") : T("Solto", "Released");
            return value != 0 ? T("Fechada", "Closed") : T("Aberta", "Open");
        }

        public string InputModeName(InputMode mode)
        {
            if (mode == InputMode.Pulsador)
                return T("Pulsador", "Push button");
            // Any mode other than Pulsador and Interruptor gets the every-status name.
            return mode == InputMode.Interruptor ? T("Interruptor", "Switch") : T("Sw (cada status)", "Sw (every status)");
        }

        /// <summary>The text in the current language.</summary>
        public string T(string portuguese, string english) => IsPortuguese ? portuguese : english;
    }
}
