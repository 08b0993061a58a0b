/*
 * Publishes fixed captions in both languages as text properties. Register adds one property per
 * label, and its getter calls the strings delegate on every read, so a language switch shows on
 * the next read. NotifyAll pushes every caption from the given Strings so the new text is sent
 * without waiting for a read.
 */
using System;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace EvvoNia.SyteRix.CrestronDriver
{
    /// <summary>Text properties with the fixed captions that the UI definitions show, read from
    /// the current Strings when asked.</summary>
    internal static class LabelProperties
    {
        /// <summary>
        /// Each entry gives the property id and the Portuguese and English text that Strings.T
        /// chooses between.
        /// </summary>
        private static readonly (string Id, string Portuguese, string English)[] Labels =
        {
            ("labelOn", "Ligar", "On"),
            ("labelOff", "Desligar", "Off"),
            ("labelToggle", "Alternar", "Toggle"),
            ("labelLevel", "Nível", "Level"),
            ("labelOpen", "Abrir", "Open"),
            ("labelClose", "Fechar", "Close"),
            ("labelStop", "Parar", "Stop"),
            ("labelPosition", "Posição", "Position"),
            ("labelCurtains", "Cortinas", "Curtains"),
            ("labelInputs", "Entradas", "Inputs"),
            ("labelRefresh", "Atualizar", "Refresh"),
        };

        /// <summary>
        /// Taking a delegate instead of a Strings value lets each read use whatever instance the
        /// driver holds at that moment.
        /// </summary>
        public static void Register(Action<string, PropertyInstance> add, Func<Strings> strings)
        {
            foreach (var label in Labels)
                add(label.Id, DynamicDefinitions.Text(_ => strings().T(label.Portuguese, label.English)));
        }

        public static void NotifyAll(Action<string, DriverEntityValue> notify, Strings s)
        {
            foreach (var label in Labels)
                notify(label.Id, new DriverEntityValue(s.T(label.Portuguese, label.English)));
        }
    }
}
