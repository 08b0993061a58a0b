// Stand-in for the wired modules (a device that can't be had here): simulates relay and dimmer
// modules on loopback, speaking their line protocol over TCP. It does not reference the driver.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ModuleSimulator
{
    /// <summary>One simulated module: its outputs, 12 inputs and 8 blind positions, and the
    /// clients connected to it.</summary>
    public sealed class SimulatedModule
    {
        private readonly object _lock = new object();
        private readonly List<Stream> _clients = new List<Stream>();
        private TcpListener _listener;

        public SimulatedModule(string ip, int port, bool dimmer, int outputs, string mac)
        {
            Ip = ip;
            Port = port;
            Dimmer = dimmer;
            Outputs = new int[outputs];
            Mac = mac.Replace(":", string.Empty).Replace("-", string.Empty).ToUpperInvariant();
        }

        /// <summary>A loopback address (127.x.x.x): the driver tells modules apart by address.</summary>
        public string Ip { get; }
        public int Port { get; private set; }
        public bool Dimmer { get; }
        public string Mac { get; }
        public string Firmware { get; set; } = "2.1.0";
        public int[] Outputs { get; }
        public int[] Inputs { get; } = new int[12];
        public int[] Blinds { get; } = new int[8];
        /// <summary>Every line received, in order.</summary>
        public ConcurrentQueue<string> Received { get; } = new ConcurrentQueue<string>();
        public Action<string> Log { get; set; }

        /// <summary>Listens on the port (0: the system picks one, kept for a restart).</summary>
        public void Start()
        {
            _listener = new TcpListener(IPAddress.Parse(Ip), Port);
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            var listener = _listener;
            new Thread(() => Accept(listener)) { IsBackground = true }.Start();
        }

        /// <summary>Closes the listener and every client, as a module that lost power.</summary>
        public void Stop()
        {
            lock (_lock)
            {
                _listener?.Stop();
                foreach (var client in _clients)
                    client.Dispose();
                _clients.Clear();
            }
        }

        private void Accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    var stream = new NetworkStream(listener.AcceptSocket(), true);
                    lock (_lock)
                        _clients.Add(stream);
                    new Thread(() => Serve(stream)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        private void Serve(Stream stream)
        {
            try
            {
                using (var reader = new StreamReader(stream, Encoding.ASCII))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Length > 0)
                            Handle(stream, line);
                    }
                }
            }
            catch (Exception)
            {
                // the client went away
            }
            lock (_lock)
                _clients.Remove(stream);
        }

        private void Handle(Stream client, string line)
        {
            Received.Enqueue(line);
            Log?.Invoke(Ip + ":" + Port + " <- " + line);
            var colon = line.IndexOf(':');
            var command = colon < 0 ? line : line.Substring(0, colon);
            var args = colon < 0 ? new string[0] : line.Substring(colon + 1).Split(',');
            if (command == "get_mac_addr")
                Write(client, "macaddr:" + Mac);
            else if (command == "get_firmware_version")
                Write(client, "firmware_version:" + Firmware);
            // Every other command names a module by its MAC; another MAC is ignored.
            if (args.Length == 0 || !string.Equals(args[0], Mac, StringComparison.OrdinalIgnoreCase))
                return;
            var numbers = args.Skip(1).Select(a => int.TryParse(a, out var n) ? n : -1).ToArray();
            if (command == "get_status")
                Write(client, StatusLine());
            else if (command == "getbmcb0md" && numbers.Length == 1 && Channel(numbers[0]))
                Write(client, BlindLine(numbers[0]));
            else if (command == "stopbmcb0md" && numbers.Length == 1 && Channel(numbers[0]))
                Broadcast(BlindLine(numbers[0]));
            else if (command == "setbmcb0md" && numbers.Length == 2)
                MoveBlind(numbers[0], numbers[1]);
            else if ((command == "setcmd" && !Dimmer || command == "setdmmd" && Dimmer) && numbers.Length >= 2)
                SetOutput(numbers[0], numbers[1]);
        }

        private static bool Channel(int channel) => channel >= 0 && channel < 8;

        /// <summary>Sets output 1..N (relay 0/1, dimmer 0..255) and reports the status.</summary>
        public void SetOutput(int output, int value)
        {
            if (output < 1 || output > Outputs.Length)
                return;
            Outputs[output - 1] = Math.Max(0, Math.Min(Dimmer ? 255 : 1, value));
            Broadcast(StatusLine());
        }

        /// <summary>A wall switch: input 1..12 becomes 0 (open or released), 1 (closed or click) or 2 (hold).</summary>
        public void SetInput(int input, int value)
        {
            if (input < 1 || input > 12)
                return;
            Inputs[input - 1] = value;
            Broadcast(StatusLine());
        }

        /// <summary>Moves blind 0..7 to 0 (closed) .. 255 (open) at once and reports it.</summary>
        public void MoveBlind(int channel, int position)
        {
            if (!Channel(channel))
                return;
            Blinds[channel] = Math.Max(0, Math.Min(255, position));
            Broadcast(BlindLine(channel));
        }

        private string StatusLine() => (Dimmer ? "setdmmd:" : "setcmd:") + Mac + "," + string.Join(",", Outputs.Concat(Inputs));

        private string BlindLine(int channel) => "setbmcb0md:" + Mac + "," + channel + "," + Blinds[channel];

        private void Broadcast(string line)
        {
            List<Stream> clients;
            lock (_lock)
                clients = _clients.ToList();
            foreach (var client in clients)
                Write(client, line);
        }

        private void Write(Stream client, string line)
        {
            Log?.Invoke(Ip + ":" + Port + " -> " + line);
            var bytes = Encoding.ASCII.GetBytes(line + "\r\n");
            try
            {
                lock (client)
                    client.Write(bytes, 0, bytes.Length);
            }
            catch (Exception)
            {
                // a closed client is dropped by its reader
            }
        }
    }

    public static class Program
    {
        private const string Usage =
            "uso: ModuleSimulator ip:porta:rele|dimmer:saidas:MAC ...\n" +
            "entrada: in M E V (entrada E do modulo M vira V: 0, 1 ou 2), out M S V, blind M C P (0..255), quit";

        public static int Main(string[] args)
        {
            var modules = new List<SimulatedModule>();
            foreach (var arg in args)
            {
                var parts = arg.Split(':');
                if (parts.Length != 5 || !IPAddress.TryParse(parts[0], out _) || !int.TryParse(parts[1], out var port)
                    || !int.TryParse(parts[3], out var outputs) || (parts[2] != "rele" && parts[2] != "dimmer") || outputs < 1 || outputs > 12)
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
                var module = new SimulatedModule(parts[0], port, parts[2] == "dimmer", outputs, parts[4]) { Log = Console.WriteLine };
                module.Start();
                modules.Add(module);
                Console.WriteLine("modulo " + modules.Count + ": " + parts[2] + " " + outputs + " saidas, MAC " + module.Mac + ", em " + module.Ip + ":" + module.Port);
            }
            if (modules.Count == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            string line;
            while ((line = Console.ReadLine()) != "quit")
            {
                if (line == null)
                {
                    // No console: keep simulating until the process is ended.
                    Thread.Sleep(Timeout.Infinite);
                }
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var values = words.Skip(1).Select(w => int.TryParse(w, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : -1).ToArray();
                if (words.Length != 4 || values[0] < 1 || values[0] > modules.Count)
                {
                    Console.WriteLine(Usage);
                    continue;
                }
                var target = modules[values[0] - 1];
                if (words[0] == "in")
                    target.SetInput(values[1], values[2]);
                else if (words[0] == "out")
                    target.SetOutput(values[1], values[2]);
                else if (words[0] == "blind")
                    target.MoveBlind(values[1], values[2]);
                else
                    Console.WriteLine(Usage);
            }
            return 0;
        }
    }
}
