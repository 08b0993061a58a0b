using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace EvvoNia.SyteRix.Core
{
    public enum ModuleKind { Relay, Dimmer }

    /// <summary>Modo de uma entrada fisica.</summary>
    public enum InputMode { Pulsador, Interruptor, Sw }

    /// <summary>Configuracao salva: os modulos da instancia.</summary>
    public sealed class McSystem
    {
        [JsonProperty(Required = Required.Always)]
        public List<McModule> Modules { get; set; } = new List<McModule>();

        public McSystem Clone() => new McSystem { Modules = Modules.Select(m => m.Clone()).ToList() };

        public string ToJson() => JsonConvert.SerializeObject(this);

        /// <summary>Null quando o texto nao e um sistema salvo.</summary>
        public static McSystem FromJson(string json)
        {
            if (string.IsNullOrEmpty(json))
                return null;
            try
            {
                return JsonConvert.DeserializeObject<McSystem>(json);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }

    /// <summary>Um modulo ligado por TCP, no seu slot.</summary>
    public sealed class McModule
    {
        public int Slot { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
        public string Mac { get; set; }
        public ModuleKind Kind { get; set; }
        /// <summary>0 enquanto nenhum status chegou.</summary>
        public int Outputs { get; set; }
        /// <summary>Cortinas configuradas, 0..8.</summary>
        public int Blinds { get; set; }
        public InputMode[] InputModes { get; set; } = new InputMode[12];

        [JsonIgnore]
        public string Model => Outputs == 0 ? "MC" : (Kind == ModuleKind.Dimmer ? "Dimmer " : "Rele ") + Outputs;

        [JsonIgnore]
        public string Name => "Modulo " + Slot + " (" + Model + ")";

        public McModule Clone()
        {
            var copy = (McModule)MemberwiseClone();
            copy.InputModes = (InputMode[])InputModes.Clone();
            return copy;
        }
    }

    /// <summary>Uma linha de status: saidas (rele 0/1, dimmer 0..255) e as 12 entradas.</summary>
    public sealed class ModuleStatus
    {
        public ModuleKind Kind { get; set; }
        public IList<int> Outputs { get; set; }
        public int[] Inputs { get; set; }
    }
}
