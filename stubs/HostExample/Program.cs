// Stand-in for the Crestron Home host (a host program that can't be had here): creates
// McPlatformDriver as the host would, applies the configuration given on the command line and
// lets a person drive the entities from the console, printing all that they tell the host.
using System;
using System.Globalization;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;
using EvvoNia.SyteRix.CrestronDriver;

namespace HostExample
{
    public sealed class Program : ILogger
    {
        private const string Usage =
            "uso: HostExample enderecos [pt|en]\n" +
            "entrada: do ID COMANDO [valores] | set ID PROPRIEDADE VALOR | config enderecos [pt|en] | list | quit";

        public void Log(LogEntryLevel level, string message) => Console.WriteLine("[log " + level + "] " + message);

        public static void Main(string[] args)
        {
            var resources = new DriverImplementationResources(new Program());
            resources.EntityAdded += entity =>
            {
                Console.WriteLine(entity.ControllerId + " criada");
                entity.PropertyChanged += (id, value) => Console.WriteLine(entity.ControllerId + " " + id + " = " + Short(value));
                entity.EventRaised += (id, payload) => Console.WriteLine(entity.ControllerId + " evento " + id);
                entity.DefinitionChanged += () => Console.WriteLine(entity.ControllerId + " definicao alterada");
            };
            // The driver data directory is this program's folder, where the driver's UI folders are.
            using var driver = new McPlatformDriver("host-example", AppContext.BaseDirectory, resources);
            driver.Configure(args.ElementAtOrDefault(0), args.ElementAtOrDefault(1));
            Console.WriteLine(Usage);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var values = words.Skip(2).Select(Parse).ToArray();
                try
                {
                    if (words.Length >= 3 && words[0] == "do")
                        resources.Entities[words[1]].ExecuteCommand("extension:doCommand", values);
                    else if (words.Length == 4 && words[0] == "set")
                        resources.Entities[words[1]].ExecuteCommand("extension:setPropertyValue", values);
                    else if (words.Length >= 2 && words[0] == "config")
                        driver.Configure(words[1], words.ElementAtOrDefault(2));
                    else if (words.Length == 1 && words[0] == "list")
                    {
                        foreach (var entity in resources.Entities.Values.OrderBy(e => e.ControllerId))
                            Console.WriteLine(entity.ControllerId + ": " + string.Join(", ", entity.PropertyIds.OrderBy(id => id)
                                .Select(id => id + " = " + Short(entity.GetPropertyValue(id) ?? default))));
                    }
                    else
                        Console.WriteLine(Usage);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("erro: " + ex.Message);
                }
            }
        }

        /// <summary>true/false a bool, a number a number, anything else a string.</summary>
        private static DriverEntityValue Parse(string word)
        {
            if (bool.TryParse(word, out var flag))
                return new DriverEntityValue(flag);
            return double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? new DriverEntityValue(number) : new DriverEntityValue(word);
        }

        /// <summary>The UI definition's XML is long: its first characters stand for it.</summary>
        private static string Short(DriverEntityValue value)
        {
            var text = value.ToString().Replace('\n', ' ');
            return text.Length > 60 ? text.Substring(0, 57) + "..." : text;
        }
    }
}
