using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using EvvoNia.SyteRix.Core;
using EvvoNia.SyteRix.CrestronDriver;
using ModuleSimulator;
using Xunit;

namespace Tests
{
    /// <summary>McPlatformDriver as the host creates it, on simulated dimmer modules, recording
    /// the log, property notifications and raised events.</summary>
    internal sealed class DriverRig : ILogger, IDisposable
    {
        public readonly string DataDirectory = Directory.CreateTempSubdirectory().FullName;
        public readonly SimulatedModule[] Sims;
        public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<string> Notes = new ConcurrentQueue<string>();
        public DriverImplementationResources Resources;
        public McPlatformDriver Driver;

        public DriverRig(int modules = 1)
        {
            foreach (var folder in new[] { "light", "shade", "module" })
            {
                Directory.CreateDirectory(Path.Combine(DataDirectory, folder));
                File.Copy(Path.Combine(AppContext.BaseDirectory, folder, "UiDefinition.xml"), Path.Combine(DataDirectory, folder, "UiDefinition.xml"));
            }
            Sims = Enumerable.Range(1, modules).Select(n => new SimulatedModule("127.0.0." + n, 0, true, 4, "AABBCCDDEE0" + n)).ToArray();
            foreach (var sim in Sims)
                sim.Start();
            Start();
            Driver.Configure(Addresses(Sims), "pt");
            Entity("light" + modules + "_4");
        }

        public void Start()
        {
            Resources = new DriverImplementationResources(this);
            Resources.EntityAdded += entity =>
            {
                entity.PropertyChanged += (id, value) => Notes.Enqueue(entity.ControllerId + " " + id + "=" + value);
                entity.EventRaised += (id, payload) => Notes.Enqueue(entity.ControllerId + " event " + id);
            };
            Driver = new McPlatformDriver("instance-1", DataDirectory, Resources);
        }

        public static string Addresses(params SimulatedModule[] sims) => string.Join(", ", sims.Select(s => s.Ip + ":" + s.Port));

        public ReflectedAttributeDriverEntity Entity(string id)
        {
            Wait.For(() => Resources.Entities.ContainsKey(id));
            return Resources.Entities[id];
        }

        public string Value(string id, string property) => Entity(id).GetPropertyValue(property)?.ToString();

        /// <summary>Runs a command through extension:doCommand, as the UI does.</summary>
        public void Do(string id, string command, params DriverEntityValue[] args)
            => Entity(id).ExecuteCommand("extension:doCommand", new[] { new DriverEntityValue(command) }.Concat(args).ToArray());

        /// <summary>Sets a property through extension:setPropertyValue, as the UI does.</summary>
        public void SetProperty(string id, string property, DriverEntityValue value)
            => Entity(id).ExecuteCommand("extension:setPropertyValue", new DriverEntityValue(property), value);

        void ILogger.Log(LogEntryLevel level, string message) => Log.Enqueue(message);

        public void Dispose()
        {
            Driver.Dispose();
            foreach (var sim in Sims)
                sim.Stop();
            Directory.Delete(DataDirectory, true);
        }
    }

    public class DriverTests
    {
        [Fact]
        public void AddressesBecomeModulesWithTheirEntities()
        {
            using var rig = new DriverRig(2);
            Assert.Equal("Modulo 1 (Dimmer 4) - Saída 2", rig.Value("light1_2", "deviceLabel"));
            Assert.Equal("Modulo 2 (Dimmer 4)", rig.Value("module2", "deviceLabel"));
            rig.Do("module1", "setBlindCount", new DriverEntityValue(1));
            Assert.Equal("Modulo 1 (Dimmer 4) - Cortina 1", rig.Value("shade1_0", "deviceLabel"));

            rig.Driver.Configure("banana " + DriverRig.Addresses(rig.Sims[1]), "pt");
            Assert.Contains("Endereco invalido ignorado: banana", rig.Log);
            Assert.Equal(new[] { "light2_1", "light2_2", "light2_3", "light2_4", "module2" }, rig.Resources.Entities.Keys.OrderBy(k => k));
        }

        [Fact]
        public void StatusShowsOnTheLights()
        {
            using var rig = new DriverRig();
            rig.Sims[0].SetOutput(2, 128);
            Wait.For(() => rig.Value("light1_2", "tileStatus") == "50%");
            Assert.Equal("True", rig.Value("light1_2", "isOn"));
            Assert.Equal("50", rig.Value("light1_2", "level"));
            Assert.Equal("Desligado", rig.Value("light1_1", "tileStatus"));
        }

        [Fact]
        public void LightCommandsAreRefusedWithoutALicence()
        {
            using var rig = new DriverRig();
            rig.Sims[0].SetOutput(2, 128);
            Wait.For(() => rig.Value("light1_2", "level") == "50");
            rig.Notes.Clear();
            rig.SetProperty("light1_2", "isOn", new DriverEntityValue(false));
            rig.Do("light1_2", "setLevel", new DriverEntityValue(80));
            Assert.Equal(2, rig.Log.Count(l => l == "light1_2: comando ignorado (licença)"));
            Assert.Equal(2, rig.Notes.Count(n => n == "light1_2 level=50"));
            Assert.Equal("True", rig.Value("light1_2", "isOn"));
        }

        [Fact]
        public void BlindLinesShowOnTheShadesAndOpenIsRefused()
        {
            using var rig = new DriverRig();
            rig.SetProperty("module1", "blindCount", new DriverEntityValue(2));
            rig.Sims[0].MoveBlind(1, 255);
            Wait.For(() => rig.Value("shade1_1", "position") == "100");
            Assert.Equal("True", rig.Value("shade1_1", "isOpen"));
            Assert.Equal("icShadesOpen", rig.Value("shade1_1", "tileIcon"));

            rig.Do("shade1_0", "open");
            Assert.Contains("shade1_0: comando ignorado (licença)", rig.Log);
            Assert.Equal("False", rig.Value("shade1_0", "isOpen"));
            Assert.DoesNotContain(rig.Sims[0].Received, l => l.StartsWith("setbmcb0md"));
        }

        [Fact]
        public void InputModesAreSavedAndRebuildTheEvents()
        {
            using var rig = new DriverRig();
            rig.SetProperty("module1", "in3Type", new DriverEntityValue("Interruptor"));
            Assert.Equal(InputMode.Interruptor, rig.Driver.Controller.Module(1).InputModes[2]);
            var events = ((McModuleEntity)rig.Entity("module1")).EventIds.ToList();
            Assert.Contains("input3Closed", events);
            Assert.DoesNotContain("input3Click", events);

            rig.Notes.Clear();
            rig.SetProperty("module1", "in3Type", new DriverEntityValue("Nope"));
            Assert.Contains("module1 in3Type=Interruptor", rig.Notes);
        }

        [Fact]
        public void CurtainCountIsClampedAndAddsShades()
        {
            using var rig = new DriverRig();
            rig.Do("module1", "setBlindCount", new DriverEntityValue(10));
            Assert.Equal(8, rig.Driver.Controller.Module(1).Blinds);
            rig.Entity("shade1_7");
            Wait.For(() => rig.Sims[0].Received.Contains("getbmcb0md:AABBCCDDEE01,7"));
            rig.Do("module1", "setBlindCount", new DriverEntityValue(1));
            Assert.Equal(new[] { "shade1_0" }, rig.Resources.Entities.Keys.Where(k => k.StartsWith("shade")));
        }

        [Fact]
        public void InputChangesRaiseTheirEvents()
        {
            using var rig = new DriverRig();
            rig.Sims[0].SetInput(5, 2);
            Wait.For(() => rig.Notes.Contains("module1 event input5Hold"));
            Assert.Equal("Entrada 5 (Segurar)", rig.Value("module1", "in5Label"));
            Assert.Equal("input3Click", McModuleEntity.EventId(3, InputMode.Pulsador, 1));
            Assert.Equal("input3Open", McModuleEntity.EventId(3, InputMode.Sw, 0));
        }

        [Fact]
        public void OnlineIndicatorFollowsTheConnection()
        {
            using var rig = new DriverRig();
            Assert.Equal("True", rig.Value("light1_1", "onlineIndicator:isOnline"));
            rig.Sims[0].Stop();
            Wait.For(() => rig.Value("light1_1", "onlineIndicator:isOnline") == "False");
            Assert.StartsWith("Desconectado", rig.Value("module1", "moduleStatus"));
            rig.Sims[0].Start();
            Wait.For(() => rig.Value("light1_1", "onlineIndicator:isOnline") == "True");
        }

        [Fact]
        public void TheSystemIsLoadedAtTheNextStart()
        {
            using var rig = new DriverRig();
            rig.SetProperty("module1", "in12Type", new DriverEntityValue("Sw"));
            rig.Do("module1", "setBlindCount", new DriverEntityValue(3));
            var saved = rig.Driver.Controller.System.ToJson();
            rig.Driver.Dispose();
            rig.Start();
            Assert.Equal(saved, rig.Driver.Controller.System.ToJson());
        }

        [Fact]
        public void LanguageChangeRepublishesLabelsAndSelectors()
        {
            using var rig = new DriverRig();
            rig.Driver.Configure(DriverRig.Addresses(rig.Sims), "en");
            Assert.Contains("light1_1 deviceLabel=Modulo 1 (Dimmer 4) - Output 1", rig.Notes);
            Assert.Contains("light1_1 labelOpen=Open", rig.Notes);
            Assert.Equal("Push button", rig.Entity("module1").GetProperty("in1Type").Choices[0].Value);
        }

        [Fact]
        public void UnlicensedDriverSendsQueriesButNoCommands()
        {
            using var rig = new DriverRig();
            Assert.False(rig.Driver.IsLicensed);
            rig.Do("light1_1", "turnOn");
            Assert.False(rig.Driver.Controller.SetOutput(1, 1, true));
            rig.Do("module1", "refreshModule");
            Wait.For(() => rig.Sims[0].Received.Count(l => l == "get_mac_addr") == 2);
            Assert.Contains("get_status:AABBCCDDEE01", rig.Sims[0].Received);
            Assert.DoesNotContain(rig.Sims[0].Received, l => l.StartsWith("setdmmd"));
        }
    }
}
