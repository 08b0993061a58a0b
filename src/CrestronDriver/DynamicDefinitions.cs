/*
 * Small factories that wrap getter and setter delegates in the SDK's property, command and event
 * instances, so entities can add definitions at run time without attributed members. Each property
 * calls its delegate whenever its value is asked for, passing the bound target object.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace EvvoNia.SyteRix.CrestronDriver
{
    /// <summary>Properties, commands and events that the entities add at run time.</summary>
    internal static class DynamicDefinitions
    {
        public static PropertyInstance Number(string name, double min, double max, double step, string unit, Func<object, double> get)
            => new PropertyInstance(DriverEntityValueType.Decimal, entity => new DriverEntityValue(get(entity)))
            {
                // Min, Max, Step and Unit only describe the range; the getter's value is not
                // clamped here.
                FriendlyName = name,
                Min = min,
                Max = max,
                Step = step,
                Unit = unit
            };

        public static PropertyInstance Text(Func<object, string> get)
            => new PropertyInstance(DriverEntityValueType.String, entity => new DriverEntityValue(get(entity)));

        public static PropertyInstance Selector(string name, List<KeyValuePair<string, string>> values, Func<object, string> get)
            => new PropertyInstance(DriverEntityValueType.String, entity => new DriverEntityValue(get(entity)))
            {
                // Each choice pairs the stored value with the name shown; the getter returns the
                // value currently selected.
                FriendlyName = name,
                Choices = values
            };

        /// <summary>A command with one string value.</summary>
        public static CommandInstance Setter(string id, Action<string> set)
            => new CommandInstance((target, args) => set(args.Length > 0 ? args[0].ToString() : null));

        public static ManuallyRaisedEventInstance Event(string id, string friendlyName) => new ManuallyRaisedEventInstance(id, friendlyName);
    }
}
