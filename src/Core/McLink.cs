/*
 * Keeps one module connection alive on a background thread and turns its byte stream into text
 * lines. Start spawns a thread that remembers the current generation number. Stop, Dispose or a
 * Start with a new ip bumps that number, disposes the live stream and pulses the lock, so the old
 * thread sees it is stale and exits instead of reconnecting. The thread connects through
 * IMcNetwork and publishes the stream for Send. It reads until the stream ends or fails, then
 * waits and tries again. Shared fields sit under one lock, and the events fire on the reading
 * thread outside it.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace EvvoNia.SyteRix.Core
{
    /// <summary>Conexao de um modulo: conecta numa thread propria, tenta de novo enquanto
    /// iniciado e entrega uma linha por vez.</summary>
    public sealed class McLink : IDisposable
    {
        /// <summary>
        /// Pause before the next connection attempt; StopLocked cuts it short through PulseAll.
        /// </summary>
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);
        private readonly IMcNetwork _network;
        private readonly string _name;
        private readonly Action<string> _log;
        private readonly object _lock = new object();
        private string _ip;
        private bool _running;
        private bool _disposed;
        /// <summary>
        /// Each reader thread keeps the value it started with and quits once this differs, so only
        /// the current thread ever publishes a stream into _stream.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Null while disconnected; Send copies it under the lock and writes outside it.
        /// </summary>
        private Stream _stream;

        public McLink(IMcNetwork network, string name, Action<string> log)
        {
            _network = network;
            _name = name;
            _log = log;
        }

        public Func<bool> CommandsAllowed { get; set; } = () => true;
        public event Action<bool> ConnectionChanged;
        public event Action<string> LineReceived;
        /// <summary>
        /// Read only when Start creates a thread, so a change applies to the next thread started.
        /// </summary>
        public int Port { get; set; }

        /// <summary>Inicia a conexao; com o mesmo ip ja iniciado nada muda.</summary>
        public void Start(string ip)
        {
            lock (_lock)
            {
                // The same ip while running keeps the existing thread; after Dispose no thread is
                // started again.
                if (_disposed || (_running && _ip == ip))
                    return;
                StopLocked();
                _ip = ip;
                _running = true;
                var generation = _generation;
                var port = Port;
                new Thread(() => Run(generation, ip, port)) { IsBackground = true, Name = _name }.Start();
            }
        }

        public void Stop()
        {
            lock (_lock)
                StopLocked();
        }

        private void StopLocked()
        {
            // Disposing the stream makes a blocked Read in the old thread return or throw, and
            // PulseAll wakes it from the retry wait so it sees the new generation at once.
            _running = false;
            _generation++;
            _stream?.Dispose();
            _stream = null;
            Monitor.PulseAll(_lock);
        }

        /// <summary>Escreve a linha; so devolve true conectado. Comandos que nao sao consulta
        /// nao saem enquanto CommandsAllowed for false.</summary>
        public bool Send(string command, bool query)
        {
            // Queries always pass; other commands are refused and logged while CommandsAllowed
            // returns false.
            if (!query && !CommandsAllowed())
            {
                _log?.Invoke(_name + ": comando bloqueado: " + command);
                return false;
            }
            Stream stream;
            lock (_lock)
                stream = _stream;
            if (stream == null)
                return false;
            // ASCII encoding turns any non-ASCII character into '?'.
            var bytes = Encoding.ASCII.GetBytes(command + "\r\n");
            try
            {
                // Locking the stream keeps two concurrent senders from interleaving the bytes of
                // their lines.
                lock (stream)
                    stream.Write(bytes, 0, bytes.Length);
                return true;
            }
            catch (Exception ex)
            {
                _log?.Invoke(_name + ": envio falhou: " + ex.Message);
                return false;
            }
        }

        private bool Current(int generation)
        {
            lock (_lock)
                return generation == _generation;
        }

        private void Run(int generation, string ip, int port)
        {
            while (Current(generation))
            {
                try
                {
                    var stream = _network.Connect(ip, port);
                    lock (_lock)
                    {
                        // A Stop during Connect already bumped the generation, so the new stream
                        // is closed and ConnectionChanged is never raised for it.
                        if (generation != _generation)
                        {
                            stream.Dispose();
                            return;
                        }
                        _stream = stream;
                    }
                    _log?.Invoke(_name + ": conectado");
                    ConnectionChanged?.Invoke(true);
                    try
                    {
                        Read(stream);
                    }
                    finally
                    {
                        lock (_lock)
                        {
                            // Clears the field only if no newer connection has replaced it.
                            if (_stream == stream)
                                _stream = null;
                        }
                        stream.Dispose();
                        _log?.Invoke(_name + ": desconectado");
                        ConnectionChanged?.Invoke(false);
                    }
                }
                catch (Exception ex)
                {
                    // Failures after a stop come from the disposed stream and are not logged.
                    if (Current(generation))
                        _log?.Invoke(_name + ": falha na conexao: " + ex.Message);
                }
                lock (_lock)
                {
                    // Skips the wait once stale, so a Stop that pulsed before this point does not
                    // cost a full delay.
                    if (generation == _generation)
                        Monitor.Wait(_lock, RetryDelay);
                }
            }
        }

        /// <summary>Separa no "\n" e descarta os "\r".</summary>
        private void Read(Stream stream)
        {
            var buffer = new byte[1024];
            // The builder carries a partial line across reads: chunks "ab\r" and "\ncd\n" give
            // "ab" then "cd". Empty lines are dropped, and an unterminated tail is lost when the
            // stream ends.
            var line = new StringBuilder();
            int count;
            // A Read of 0 means the peer closed; Run then reports the disconnect and retries.
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                foreach (var c in Encoding.ASCII.GetString(buffer, 0, count))
                {
                    if (c != '\n')
                    {
                        if (c != '\r')
                            line.Append(c);
                        continue;
                    }
                    var text = line.ToString();
                    line.Clear();
                    if (text.Length > 0)
                        LineReceived?.Invoke(text);
                }
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _disposed = true;
                StopLocked();
            }
        }
    }
}
