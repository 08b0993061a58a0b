/*
 * Builds and parses the module text protocol. Outgoing commands are "name:arg,arg" with
 * invariant-culture numbers. Incoming lines are split at the first colon, and their comma list is
 * read as integers after a leading MAC field. It also converts between the 0..100 percentages the
 * driver uses and the 0..255 device scale, and normalizes MAC strings.
 */
using System;
using System.Globalization;
using System.Linq;

namespace EvvoNia.SyteRix.Core
{
    /// <summary>Formato de linha dos modulos: "comando" ou "comando:arg1,arg2,...".</summary>
    public static class McProtocol
    {
        private const string Firmware = "firmware_version:";

        /// <summary>
        /// For example, SetRelay("A1B2C3D4E5F6", 2, 1) gives "setcmd:A1B2C3D4E5F6,2,1".
        /// </summary>
        public static string SetRelay(string mac, int output, int value) => Line("setcmd", mac, output, value);

        /// <summary>ramp em decimos de segundo.</summary>
        public static string SetDimmer(string mac, int output, int value, int? ramp = null)
            => ramp.HasValue ? Line("setdmmd", mac, output, value, ramp.Value) : Line("setdmmd", mac, output, value);

        public static string SetBlind(string mac, int channel, int value) => Line("setbmcb0md", mac, channel, value);
        public static string StopBlind(string mac, int channel) => Line("stopbmcb0md", mac, channel);
        public static string GetBlind(string mac, int channel) => Line("getbmcb0md", mac, channel);
        public static string GetStatus(string mac) => Line("get_status", mac);

        /// <summary>Percentual 0..100 para o valor do modulo 0..255.</summary>
        public static int ToDevice(int percent) => (int)Math.Round(Math.Max(0, Math.Min(100, percent)) * 255 / 100.0, MidpointRounding.AwayFromZero);

        /// <summary>Valor do modulo 0..255 para percentual 0..100.</summary>
        public static int ToPercent(int raw) => (int)Math.Round(Math.Max(0, Math.Min(255, raw)) * 100 / 255.0, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Positions share the 0..255 scale and are clamped first. For example, 128 gives
        /// 128*100/255 = 50.2, which rounds to 50, and ToDevice(50) gives 127.5, which rounds away
        /// from zero to 128.
        /// </summary>
        public static int BlindPercent(int position) => ToPercent(position);

        public static bool TryFirmware(string line, out string version)
        {
            // An ordinal prefix match, so case and leading spaces matter; only the version after
            // the prefix is trimmed.
            var found = line != null && line.StartsWith(Firmware, StringComparison.Ordinal);
            version = found ? line.Substring(Firmware.Length).Trim() : null;
            return found;
        }

        /// <summary>Corta no primeiro ':'; sem ':' os args ficam vazios.</summary>
        public static bool Split(string line, out string command, out string args)
        {
            // Null becomes empty and returns false. " get_status:A,1 " gives command "get_status"
            // and args "A,1". A line starting with ':' has an empty command and returns false.
            line = line?.Trim() ?? string.Empty;
            var colon = line.IndexOf(':');
            command = colon < 0 ? line : line.Substring(0, colon);
            args = colon < 0 ? string.Empty : line.Substring(colon + 1);
            return command.Length > 0;
        }

        public static ModuleStatus ParseRelayStatus(string args) => ParseStatus(args, ModuleKind.Relay);
        public static ModuleStatus ParseDimmerStatus(string args) => ParseStatus(args, ModuleKind.Dimmer);

        /// <summary>MAC, N saidas e sempre 12 entradas; null quando malformado.</summary>
        private static ModuleStatus ParseStatus(string args, ModuleKind kind)
        {
            var values = Numbers(args);
            // With fewer than 13 numbers, no output could precede the 12 inputs. For example, 16
            // numbers give 4 outputs then 12 inputs. A single non-integer value rejects the whole
            // status.
            if (values == null || values.Length < 13)
                return null;
            return new ModuleStatus
            {
                Kind = kind,
                Outputs = values.Take(values.Length - 12).ToList(),
                Inputs = values.Skip(values.Length - 12).ToArray()
            };
        }

        public static bool TryParseBlind(string args, out int channel, out int position)
        {
            var values = Numbers(args);
            // Needs exactly a channel and a position after the MAC; otherwise both come back 0.
            var valid = values != null && values.Length == 2;
            channel = valid ? values[0] : 0;
            position = valid ? values[1] : 0;
            return valid;
        }

        /// <summary>12 digitos hex, com ou sem ':' ou '-'; maiusculo sem separadores, ou null.</summary>
        public static string MacArgument(string value)
        {
            // For example, "aa:bb:cc:dd:ee:ff" becomes "AABBCCDDEEFF"; other separators such as
            // dots fail the length or hex test.
            var mac = (value ?? string.Empty).Trim().Replace(":", string.Empty).Replace("-", string.Empty);
            return mac.Length == 12 && mac.All(Uri.IsHexDigit) ? mac.ToUpperInvariant() : null;
        }

        /// <summary>Os args depois do MAC, como inteiros; null se algum nao e.</summary>
        private static int[] Numbers(string args)
        {
            // The first field is the MAC and is skipped unread. Empty args split to one empty
            // field, so an empty array comes back. A trailing comma leaves an empty part that
            // fails the parse.
            var parts = (args ?? string.Empty).Split(',').Skip(1).ToArray();
            var values = new int[parts.Length];
            for (var index = 0; index < parts.Length; index++)
            {
                if (!int.TryParse(parts[index].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out values[index]))
                    return null;
            }
            return values;
        }

        /// <summary>
        /// Invariant culture keeps numbers free of locale separators.
        /// </summary>
        private static string Line(string command, params object[] args)
            => command + ":" + string.Join(",", args.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture)));
    }
}
