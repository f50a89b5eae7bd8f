using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SomDaJanela
{
    public static class Program
    {
        /// <summary>
        /// Stderr carries the log and status lines because stdout carries raw audio or JSON.
        /// Synchronized since the scanner and mixer threads both write. AutoFlush sends each line
        /// to the caller at once.
        /// </summary>
        public static readonly TextWriter Log = TextWriter.Synchronized(
            new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true });

        private const string Usage =
            "Uso: som-da-janela --hwnd <janela> | --pid <processo> | " +
            "--sistema --excluir-pid <pid> [--excluir-nomes a.exe,b.exe] [--log] | " +
            "--nomes a.exe,b.exe [--log] | --minimizadas [--excluir-pid <pid>] | --esperar <janela>";

        public static int Main(string[] args)
        {
            try
            {
                // Listing and waiting come before the version check, so they also work on older
                // Windows.
                if (args.Length >= 1 && args[0] == "--minimizadas")
                {
                    var excluded = new HashSet<uint>();
                    // Reads flag and value pairs from index 1. Other pairs and a trailing unpaired
                    // argument are ignored.
                    for (var i = 1; i + 1 < args.Length; i += 2)
                        if (args[i] == "--excluir-pid") excluded.Add(uint.Parse(args[i + 1]));
                    Windows.ListMinimized(excluded);
                    return 0;
                }
                // With any other argument count, --esperar falls to the capture parser, which
                // rejects it.
                if (args.Length == 2 && args[0] == "--esperar")
                {
                    ExitWhenStdinCloses();
                    return Windows.WaitRestored(new IntPtr(long.Parse(args[1])));
                }

                // RtlGetVersion reports the real version, unlike GetVersionEx, which compatibility
                // shims can lower. Build 19041 is version 2004.
                var os = new Native.OsVersionInfo { dwOSVersionInfoSize = (uint)Marshal.SizeOf(typeof(Native.OsVersionInfo)) };
                Native.RtlGetVersion(ref os);
                if (os.dwMajorVersion < 10 || os.dwBuildNumber < 19041)
                    throw new Falha("Pegar o som de um programa só precisa do Windows 10 versão 2004 ou mais novo.");

                long? window = null;
                uint? pid = null;
                var system = false;
                var log = false;
                var excludedPids = new HashSet<uint>();
                // Starts with the defaults; --excluir-nomes replaces them entirely rather than
                // adding to them.
                var excludedNames = new HashSet<string>(SystemAudio.DefaultExcluded, StringComparer.OrdinalIgnoreCase);
                HashSet<string> named = null;
                try
                {
                    for (var i = 0; i < args.Length; i++)
                    {
                        switch (args[i])
                        {
                            case "--hwnd": window = long.Parse(args[++i]); break;
                            case "--pid": pid = uint.Parse(args[++i]); break;
                            case "--sistema": system = true; break;
                            case "--excluir-pid": excludedPids.Add(uint.Parse(args[++i])); break;
                            case "--excluir-nomes":
                                excludedNames = new HashSet<string>(
                                    args[++i].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
                                    StringComparer.OrdinalIgnoreCase);
                                break;
                            case "--nomes":
                                named = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                // Entries are trimmed and blanks dropped. A list with no names is
                                // a usage error.
                                foreach (var name in args[++i].Split(','))
                                    if (name.Trim().Length > 0) named.Add(name.Trim());
                                if (named.Count == 0) throw new Falha(Usage);
                                break;
                            case "--log": log = true; break;
                            default: throw new Falha(Usage);
                        }
                    }
                }
                catch (Exception bad) when (!(bad is Falha))
                {
                    // A missing value or an unparsable number lands here and becomes the usage
                    // message. A Falha passes through with its own message.
                    throw new Falha(Usage);
                }

                // Started before capturing, so a caller that closes stdin ends even a capture
                // blocked in a wait.
                ExitWhenStdinCloses();
                // When several modes are given, --sistema wins, then --nomes, then --hwnd, then
                // --pid.
                if (system) SystemAudio.Run(excludedPids, excludedNames, log);
                else if (named != null) NamedAudio.Run(named, log);
                else if (window.HasValue) CaptureOne(WindowProcess(new IntPtr(window.Value)));
                else if (pid.HasValue) CaptureOne(pid.Value);
                else throw new Falha(Usage);
                return 0;
            }
            catch (Falha bad)
            {
                Log.WriteLine(bad.Message);
                // 2 marks a known failure or bad usage, 1 anything unexpected; WaitRestored
                // returns 3 for a closed window.
                return 2;
            }
            catch (Exception bad)
            {
                Log.WriteLine("Não deu para pegar o som (" + bad.Message + ").");
                return 1;
            }
        }

        // Uma janela pode ser só a moldura do programa que a desenha: um app da
        // loja vive todo dentro do ApplicationFrameHost. Nesse caso o som mora no
        // processo da CoreWindow que a moldura abriga.
        public static uint WindowProcess(IntPtr window)
        {
            uint pid;
            if (!Native.IsWindow(window)) throw new Falha("A janela fechou.");
            Native.GetWindowThreadProcessId(window, out pid);
            if (!Path.GetFileName(Native.ProcessPath(pid)).Equals("ApplicationFrameHost.exe", StringComparison.OrdinalIgnoreCase))
                return pid;

            uint inner = 0;
            var find = new Native.EnumWindowsProc((IntPtr candidate, IntPtr _) =>
            {
                if (Native.ClassName(candidate) != "Windows.UI.Core.CoreWindow") return true;
                uint child;
                Native.GetWindowThreadProcessId(candidate, out child);
                // The frame host's own CoreWindow is skipped. The first one from another process
                // is the app, and returning false stops the enumeration.
                if (child == pid) return true;
                inner = child;
                return false;
            });
            Native.EnumChildWindows(window, find, IntPtr.Zero);
            // Not found among the children: look at top-level windows with the same title. An
            // empty title matches nothing.
            if (inner == 0)
            {
                var title = Native.WindowTitle(window);
                Native.EnumWindows((IntPtr candidate, IntPtr param) =>
                    title.Length == 0 || Native.WindowTitle(candidate) != title || find(candidate, param), IntPtr.Zero);
            }
            if (inner == 0) throw new Falha("Não deu para achar o programa dessa janela.");
            return inner;
        }

        private static void CaptureOne(uint pid)
        {
            var process = Native.OpenProcess(Native.SYNCHRONIZE, false, pid);
            // ERROR_INVALID_PARAMETER means no process has this pid. Other failures, such as
            // denied access, still capture, but without watching for exit.
            if (process == IntPtr.Zero && Marshal.GetLastWin32Error() == Native.ERROR_INVALID_PARAMETER)
                throw new Falha("O programa dessa janela fechou.");
            var capture = new Capture(pid);
            uint ignored = 0;
            // MMCSS scheduling for this thread. The result and the task handle are not used, so a
            // failure here does not stop the capture.
            Native.AvSetMmThreadCharacteristics("Pro Audio", ref ignored);
            // Index 0 is Ready. Index 1, when present, is the process handle, which is signaled
            // when the process exits.
            var waits = process == IntPtr.Zero
                ? new WaitHandle[] { capture.Ready }
                : new WaitHandle[] { capture.Ready, new ProcessExit(process) };
            var stdout = Console.OpenStandardOutput();
            var fifo = new Fifo();
            // Passed by ref so TakeBytes can swap in a different array.
            var buffer = new byte[384000];
            // Reports the pid actually captured, which for a frame-hosted app differs from the
            // window's own.
            Log.WriteLine("ok " + pid);
            while (true)
            {
                var signaled = WaitHandle.WaitAny(waits, 1000);
                if (signaled == WaitHandle.WaitTimeout) continue;
                if (signaled == 1) { Log.WriteLine("O programa fechou."); return; }
                capture.Drain(fifo);
                var count = fifo.TakeBytes(ref buffer);
                if (count > 0) stdout.Write(buffer, 0, count);
            }
        }

        // Se quem chamou morrer sem fechar, o processo morre junto.
        private static void ExitWhenStdinCloses()
        {
            // Reads and discards until end of stream or an I/O error, then exits with code 0. Runs
            // in the background, so it never keeps the process alive by itself.
            new Thread(() =>
            {
                var stream = Console.OpenStandardInput();
                var trash = new byte[64];
                try { while (stream.Read(trash, 0, trash.Length) > 0) { } }
                catch (IOException) { }
                Environment.Exit(0);
            }) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// Lets a process handle join WaitHandle.WaitAny.
    /// </summary>
    internal sealed class ProcessExit : WaitHandle
    {
        /// <summary>
        /// ownsHandle is true, so the process handle closes with this wait handle.
        /// </summary>
        public ProcessExit(IntPtr process) { SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(process, true); }
    }

    public static class SystemAudio
    {
        public static readonly string[] DefaultExcluded =
        {
            // Os programas daqui mesmo.
            "EspelhoMagico.exe", "som-da-janela.exe",
            // Chamadas, onde tem gente falando e quem escuta não precisa.
            "Discord.exe", "DiscordPTB.exe", "DiscordCanary.exe", "DiscordDevelopment.exe", "Vesktop.exe",
            "TeamSpeak.exe", "ts3client_win64.exe", "ts3client_win32.exe", "WhatsApp.exe", "WhatsApp.Root.exe",
            // Mixador de áudio. O som dele, se capturado, voltaria para ele mesmo e viraria eco.
            "voicemeeter.exe", "voicemeeter_x64.exe", "voicemeeterpro.exe", "voicemeeterpro_x64.exe",
            "voicemeeter8.exe", "voicemeeter8x64.exe",
        };

        private const int Block = 480; // 10 ms a 48 kHz
        private const int Late = 48000 / 100;                // 10 ms segurados contra o desencontro de relógio
        /// <summary>
        /// MaxQueue is 1920 frames, 40 ms at 48 kHz. After mixing, a longer queue loses everything
        /// above one Block.
        /// </summary>
        private const int MaxQueue = Block * 4;              // acima disso a mistura perdeu o controle
        private const int StalledMs = 100;                   // sem dados por mais que isso, a fonte não segura a mistura
        /// <summary>
        /// Sixty captures plus the change event stay within the 64 handles that WaitHandle.WaitAny
        /// accepts.
        /// </summary>
        private const int MaxCaptures = 60;
        private const float Knee = 0.9f;

        // O som de todos os programas tocando, fora os excluídos.
        // Com named, só os programas dessa lista e os filhos deles.
        public static void Run(HashSet<uint> excludedPids, HashSet<string> excludedNames, bool verbose, HashSet<string> named = null)
        {
            var scanner = new Scanner(excludedPids, excludedNames, verbose, named);
            var count = scanner.Scan();
            Program.Log.WriteLine((named == null ? "ok sistema " : "ok nomes ") + count);

            // Rescans when a session is created, or every 5 s at least. After the first call above
            // returns, Scan runs only on this thread, so Scanner state needs no lock; only the
            // shared lists go through gate.
            new Thread(() =>
            {
                while (true)
                {
                    scanner.SessionCreated.WaitOne(5000);
                    Thread.Sleep(50); // deixa o programa novo abrir algumas sessões
                    scanner.Scan();
                }
            }) { IsBackground = true }.Start();

            Mix();
        }

        private static void Mix()
        {
            uint task = 0;
            Native.AvSetMmThreadCharacteristics("Pro Audio", ref task);
            var stdout = Console.OpenStandardOutput();
            var sources = new List<Source>();
            // Only the change event until the first Apply brings in sources.
            WaitHandle[] waits = { changed };
            // Two floats per frame, so one block is 960 floats, or 3840 bytes. The bytes array
            // starts with room for four blocks and doubles when a pass yields more.
            var mix = new float[Block * 2];
            var bytes = new byte[15360];

            while (true)
            {
                // Index 0 means the scanner queued additions or removals. A capture's Ready or the
                // 50 ms timeout just falls through to draining.
                if (WaitHandle.WaitAny(waits, 50) == 0)
                {
                    Apply(sources);
                    waits = Waits(sources);
                }

                var now = Environment.TickCount;
                // Backwards, so RemoveAt does not shift sources still to be visited.
                for (var i = sources.Count - 1; i >= 0; i--)
                {
                    var source = sources[i];
                    try { if (source.Capture.Drain(source.Fifo) > 0) source.LastData = now; }
                    catch (Exception)
                    {
                        // Handed to the scanner, which drops the pid from its active set and waits
                        // 10 s before trying it again.
                        lock (gate) broken.Add(source.Capture.Pid);
                        source.Capture.Dispose();
                        sources.RemoveAt(i);
                        // Rebuilt so the disposed capture's Ready is no longer waited on.
                        waits = Waits(sources);
                    }
                }

                var filled = 0;
                while (sources.Count > 0)
                {
                    // live is the shortest queue among sources still delivering; max is the
                    // longest. A block goes out when max holds a whole Block and either every live
                    // source does too or max is Late frames ahead. With both at 480, a source
                    // holding 960 frames forces a block even if another live one holds 100. An
                    // empty source silent for over StalledMs does not count as live.
                    var live = int.MaxValue;
                    var max = 0;
                    foreach (var source in sources)
                    {
                        var frames = source.Fifo.Frames;
                        if (frames > max) max = frames;
                        // Unchecked int subtraction keeps this difference right across the
                        // TickCount wraparound.
                        if (frames == 0 && now - source.LastData > StalledMs) continue;
                        if (frames < live) live = frames;
                    }
                    // Um bloco inteiro, ou menos se alguém tiver parado; e nunca o
                    // que já chegou adiantado. Assim a defasagem fica entre Block e
                    // Block + Late, sem nunca crescer.
                    if (max < Block || (live < Block && max < Block + Late)) break;
                    Array.Clear(mix, 0, mix.Length);
                    foreach (var source in sources) source.Fifo.MixInto(mix, Block);
                    for (var i = 0; i < mix.Length; i++)
                    {
                        var value = mix[i];
                        var magnitude = Math.Abs(value);
                        // Soft clip above Knee: a magnitude m becomes 0.9 + 0.1·tanh((m −
                        // 0.9)/0.1), which meets the straight line at the knee and stays below 1.
                        // For m = 1.0 that gives about 0.976, for 1.2 about 0.9995.
                        if (magnitude > Knee)
                            mix[i] = Math.Sign(value) * (Knee + (1 - Knee) * (float)Math.Tanh((magnitude - Knee) / (1 - Knee)));
                    }
                    if (bytes.Length < filled + mix.Length * 4) Array.Resize(ref bytes, bytes.Length * 2);
                    Buffer.BlockCopy(mix, 0, bytes, filled, mix.Length * 4);
                    filled += mix.Length * 4;
                }

                // Atraso é pior do que falhar de vez em quando: se um já ficou para
                // trás por algum motivo, descarta o que passou e segue ao vivo.
                foreach (var source in sources)
                    if (source.Fifo.Frames > MaxQueue) source.Fifo.Drop(source.Fifo.Frames - Block);
                if (filled > 0) stdout.Write(bytes, 0, filled);
            }
        }

        /// <summary>
        /// IAgileObject lets the session manager call this from any thread. The AutoResetEvent
        /// folds a burst of new sessions into one wake-up.
        /// </summary>
        [ComVisible(true)]
        public sealed class SessionNotification : IAudioSessionNotification, IAgileObject
        {
            public readonly AutoResetEvent Created = new AutoResetEvent(false);
            public int OnSessionCreated(object session) { Created.Set(); return 0; }
        }

        // A mistura e a varredura mexem nas mesmas filas de threads diferentes:
        // tudo passa por aqui.
        private static readonly object gate = new object();
        private static readonly List<Source> added = new List<Source>();
        private static readonly List<uint> removed = new List<uint>();
        private static readonly List<uint> broken = new List<uint>();
        private static readonly AutoResetEvent changed = new AutoResetEvent(false);

        private static void Apply(List<Source> sources)
        {
            lock (gate)
            {
                sources.AddRange(added);
                added.Clear();
                foreach (var pid in removed)
                {
                    var at = sources.FindIndex(s => s.Capture.Pid == pid);
                    if (at < 0) continue;
                    sources[at].Capture.Dispose();
                    sources.RemoveAt(at);
                }
                removed.Clear();
            }
        }

        private static WaitHandle[] Waits(List<Source> sources)
        {
            var waits = new WaitHandle[sources.Count + 1];
            waits[0] = changed;
            for (var i = 0; i < sources.Count; i++) waits[i + 1] = sources[i].Capture.Ready;
            return waits;
        }

        private sealed class Source
        {
            public Capture Capture;
            public readonly Fifo Fifo = new Fifo();
            /// <summary>
            /// Starts at creation, so a new source counts as live for StalledMs before any data
            /// arrives.
            /// </summary>
            public int LastData = Environment.TickCount;
        }

        private sealed class Scanner
        {
            private readonly HashSet<uint> excludedPids;
            private readonly HashSet<string> excludedNames;
            private readonly bool verbose;
            private readonly HashSet<string> named;
            public AutoResetEvent SessionCreated { get { return notification.Created; } }
            private readonly IMMDeviceEnumerator devices = (IMMDeviceEnumerator)new MMDeviceEnumerator();
            private readonly Dictionary<uint, string> active = new Dictionary<uint, string>();
            private readonly Dictionary<uint, int> failed = new Dictionary<uint, int>();
            private readonly HashSet<string> told = new HashSet<string>();
            private readonly uint self = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
            private readonly List<IAudioSessionManager2> managers = new List<IAudioSessionManager2>();
            private readonly SessionNotification notification = new SessionNotification();
            private int deviceCount = -1;
            private int scans;
            private byte[] processBuffer = new byte[512 * 1024];

            public Scanner(HashSet<uint> excludedPids, HashSet<string> excludedNames, bool verbose, HashSet<string> named)
            {
                this.excludedPids = excludedPids;
                this.excludedNames = excludedNames;
                this.verbose = verbose;
                this.named = named;
            }

            private void Tell(string line)
            {
                if (verbose && told.Add(line)) Program.Log.WriteLine(line);
            }

            public int Scan()
            {
                try
                {
                    var now = Environment.TickCount;
                    scans++;
                    RefreshManagers();
                    lock (gate)
                    {
                        // Pids the mixer dropped after a failed drain leave active here and start
                        // the retry cooldown.
                        foreach (var pid in broken)
                        {
                            active.Remove(pid);
                            failed[pid] = now;
                        }
                        broken.Clear();
                    }
                    var timer = System.Diagnostics.Stopwatch.StartNew();
                    var processes = Processes();
                    var playing = Roots(processes);
                    // Timing is logged on scans 2, 32, 62 and so on.
                    if (verbose && scans % 30 == 2)
                        Program.Log.WriteLine("varredura: " + timer.Elapsed.TotalMilliseconds.ToString("0.0") + " ms (" + processes.Count + " processos, " + managers.Count + " aparelhos)");
                    var changed = false;

                    foreach (var pid in playing)
                    {
                        if (active.ContainsKey(pid)) continue;
                        if (active.Count >= MaxCaptures) continue;
                        int when;
                        // A pid whose capture failed or broke waits 10 s before another attempt.
                        if (failed.TryGetValue(pid, out when) && now - when < 10000) continue;
                        // Roots only returns pids present in this snapshot, so this lookup finds
                        // an entry.
                        var name = processes[pid].Name;
                        try
                        {
                            var capture = new Capture(pid);
                            // Queued under gate. Once Apply picks it up, the mixer owns and
                            // disposes the Source.
                            lock (gate) added.Add(new Source { Capture = capture });
                            active[pid] = name;
                            failed.Remove(pid);
                            changed = true;
                            if (verbose) Program.Log.WriteLine("+ " + pid + " " + name);
                        }
                        catch (Exception bad)
                        {
                            failed[pid] = now;
                            if (verbose) Program.Log.WriteLine("x " + pid + " " + name + ": " + bad.Message);
                        }
                    }

                    // Copied because active is modified inside the loop.
                    foreach (var pid in new List<uint>(active.Keys))
                    {
                        if (!playing.Contains(pid))
                        {
                            lock (gate) removed.Add(pid);
                            if (verbose) Program.Log.WriteLine("- " + pid + " " + active[pid]);
                            active.Remove(pid);
                            changed = true;
                        }
                    }
                    // Qualified because the local bool shadows the static event. Setting it wakes
                    // Mix to call Apply.
                    if (changed) SystemAudio.changed.Set();
                    return active.Count;
                }
                catch (Exception bad)
                {
                    if (verbose) Program.Log.WriteLine("x varredura: " + bad.Message);
                    // count is unsigned, so -1 never matches it and RefreshManagers rebuilds every
                    // manager on the next scan.
                    deviceCount = -1; // refaz as sessões na próxima vez
                    return active.Count;
                }
            }

            private HashSet<uint> Roots(Dictionary<uint, Proc> procs)
            {
                // Cada processo com som cai em uma de três:
                //   excluído           ele ou um ancestral dele foi excluído
                //   abriu um excluído  é ancestral de um excluído, como quem
                //                      lançou o programa excluído
                //   permitido          esses são o som do mundo
                var excluded = new Dictionary<uint, bool>();
                // Walks the parent chain until it meets a cached answer, an excluded pid or name,
                // a repeat, or a pid missing from the snapshot; the last two mean not excluded.
                // Every pid walked gets the answer cached.
                bool IsExcluded(uint pid)
                {
                    var chain = new List<uint>();
                    var answer = false;
                    uint current = pid;
                    while (true)
                    {
                        bool known;
                        if (excluded.TryGetValue(current, out known)) { answer = known; break; }
                        // Checked before the snapshot lookup, so an excluded pid that already
                        // exited still excludes descendants whose Parent names it.
                        if (excludedPids.Contains(current)) { answer = true; break; }
                        Proc step;
                        // Pids get reused, so a parent chain can loop; the repeat check stops it.
                        if (chain.Contains(current) || !procs.TryGetValue(current, out step)) break;
                        chain.Add(current);
                        if (excludedNames.Contains(step.Name)) { answer = true; break; }
                        current = step.Parent;
                    }
                    foreach (var link in chain) excluded[link] = answer;
                    return answer;
                }

                // Marks every ancestor of an excluded process, starting from its parent. Add
                // returning false stops at an already marked pid, which also ends loops.
                var toExcludeFrom = new HashSet<uint>();
                foreach (var entry in procs)
                    if (excludedPids.Contains(entry.Key) || excludedNames.Contains(entry.Value.Name))
                    {
                        var upward = entry.Value.Parent;
                        Proc step;
                        while (procs.TryGetValue(upward, out step) && toExcludeFrom.Add(upward)) upward = step.Parent;
                    }

                var playing = new HashSet<uint>();
                foreach (var pid in Sessions())
                {
                    if (pid == self) continue;
                    Proc proc;
                    // A session whose process started or exited since the snapshot is left for the
                    // next scan.
                    if (!procs.TryGetValue(pid, out proc)) continue;
                    if (IsExcluded(pid)) { Tell("· " + pid + " " + proc.Name + ": excluído"); continue; }
                    if (toExcludeFrom.Contains(pid)) { Tell("· " + pid + " " + proc.Name + ": abriu um excluído"); continue; }
                    if (named != null && !IsNamed(pid, procs)) { Tell("· " + pid + " " + proc.Name + ": fora da lista"); continue; }
                    playing.Add(pid);
                }
                // Dentro da árvore do programa, o mais alto é o dono: o programa
                // dispara um processo filho que emite o som, e capturar os dois
                // misturaria o mesmo som duas vezes.
                var roots = new HashSet<uint>();
                // A playing process is dropped if any ancestor also plays. With a parent 100 and
                // its child 200 both playing, only 100 is returned.
                foreach (var pid in playing)
                {
                    var shadowed = false;
                    var walked = new HashSet<uint> { pid };
                    var upward = procs[pid].Parent;
                    Proc step;
                    while (procs.TryGetValue(upward, out step) && walked.Add(upward))
                    {
                        if (playing.Contains(upward)) { shadowed = true; break; }
                        upward = step.Parent;
                    }
                    if (!shadowed) roots.Add(pid);
                }
                return roots;
            }

            /// <summary>
            /// True when the process's own image name, or an ancestor's, is in named. Stops at a
            /// pid missing from the snapshot or at a repeat.
            /// </summary>
            private bool IsNamed(uint pid, Dictionary<uint, Proc> procs)
            {
                var walked = new HashSet<uint>();
                Proc step;
                while (walked.Add(pid) && procs.TryGetValue(pid, out step))
                {
                    if (named.Contains(step.Name)) return true;
                    pid = step.Parent;
                }
                return false;
            }

            /// <summary>
            /// Managers are rebuilt only when the number of active render endpoints changes. Each
            /// old manager is unregistered before release, so the shared notification stops
            /// reaching it.
            /// </summary>
            private void RefreshManagers()
            {
                IMMDeviceCollection collection;
                Capture.Check(devices.EnumAudioEndpoints(Native.DataFlow.Render, Native.DeviceState.ACTIVE, out collection));
                try
                {
                    uint count;
                    collection.GetCount(out count);
                    if (count == deviceCount) return;
                    deviceCount = (int)count;
                    foreach (var manager in managers)
                    {
                        manager.UnregisterSessionNotification(notification);
                        Marshal.ReleaseComObject(manager);
                    }
                    managers.Clear();
                    for (uint i = 0; i < count; i++)
                    {
                        IMMDevice device;
                        if (collection.Item(i, out device) < 0) continue;
                        var iid = Native.IID_IAudioSessionManager2;
                        object value;
                        // 23 is CLSCTX_ALL. A device that fails to activate is skipped.
                        if (device.Activate(ref iid, 23, IntPtr.Zero, out value) >= 0)
                        {
                            var manager = (IAudioSessionManager2)value;
                            manager.RegisterSessionNotification(notification);
                            managers.Add(manager);
                        }
                        Marshal.ReleaseComObject(device);
                    }
                }
                finally { Marshal.ReleaseComObject(collection); }
            }

            private HashSet<uint> Sessions()
            {
                var pids = new HashSet<uint>();
                foreach (var manager in managers)
                {
                    IAudioSessionEnumerator sessions;
                    if (manager.GetSessionEnumerator(out sessions) < 0) continue;
                    int count;
                    sessions.GetCount(out count);
                    for (var i = 0; i < count; i++)
                    {
                        object control;
                        if (sessions.GetSession(i, out control) < 0) continue;
                        var session = (IAudioSessionControl2)control;
                        int state;
                        uint pid;
                        // Skips expired sessions, the system sounds session (IsSystemSoundsSession
                        // returns S_OK, which is zero, for it) and sessions with pid 0.
                        if (session.GetState(out state) >= 0 && state != Native.AudioStateExpired && session.IsSystemSoundsSession() != 0 && session.GetProcessId(out pid) >= 0 && pid != 0)
                            pids.Add(pid);
                        Marshal.ReleaseComObject(session);
                    }
                    Marshal.ReleaseComObject(sessions);
                }
                return pids;
            }

            /// <summary>
            /// The buffer stays in a field, so later scans reuse its size. On
            /// STATUS_INFO_LENGTH_MISMATCH it grows to the reported length plus 128 KiB, for up to
            /// four attempts. Any other status, or a fourth mismatch, throws.
            /// </summary>
            private Dictionary<uint, Proc> Processes()
            {
                for (var grow = 0; ; grow++)
                {
                    // Pinned so the native call can write into it, and so the name pointers inside
                    // stay valid while ReadProcesses reads them before the pin is freed.
                    var pin = GCHandle.Alloc(processBuffer, GCHandleType.Pinned);
                    try
                    {
                        int length, status = Native.NtQuerySystemInformation(Native.SystemProcessInformation, pin.AddrOfPinnedObject(), processBuffer.Length, out length);
                        if (status >= 0) return ReadProcesses(pin.AddrOfPinnedObject());
                        // Se a lista não coube, cresce até o tamanho pedido, com folga
                        // para os processos que nascerem entretanto.
                        if (status != Native.STATUS_INFO_LENGTH_MISMATCH || grow == 3)
                            throw new Falha("Não deu para listar os processos (0x" + status.ToString("X8") + ").");
                        processBuffer = new byte[Math.Max(length, processBuffer.Length) + 128 * 1024];
                    }
                    finally { pin.Free(); }
                }
            }

            /// <summary>
            /// Walks SYSTEM_PROCESS_INFORMATION entries chained by NextEntryOffset at offset 0
            /// until it is zero. The image name is a UNICODE_STRING whose Length at 56 counts
            /// bytes, hence the halving. The pid and parent pid sit at 80 and 88 on 64-bit, and at
            /// 68 and 72 on 32-bit.
            /// </summary>
            private static Dictionary<uint, Proc> ReadProcesses(IntPtr entry)
            {
                var list = new Dictionary<uint, Proc>();
                var x64 = IntPtr.Size == 8;
                while (true)
                {
                    var advance = Marshal.ReadInt32(entry, 0);
                    var nameLength = (ushort)Marshal.ReadInt16(entry, 56);
                    var namePtr = Marshal.ReadIntPtr(entry, x64 ? 64 : 60);
                    var pid = (uint)Marshal.ReadIntPtr(entry, x64 ? 80 : 68).ToInt64();
                    var parent = (uint)Marshal.ReadIntPtr(entry, x64 ? 88 : 72).ToInt64();
                    list[pid] = new Proc { Parent = parent, Name = namePtr == IntPtr.Zero ? "" : Marshal.PtrToStringUni(namePtr, nameLength / 2) };
                    if (advance == 0) break;
                    entry = IntPtr.Add(entry, advance);
                }
                return list;
            }
        }

        private struct Proc { public uint Parent; public string Name; }
    }

    public static class Windows
    {
        // Lista em JSON as janelas minimizadas que aparecem na barra de tarefas,
        // fora as dos processos excluídos.
        public static void ListMinimized(HashSet<uint> excludedPids)
        {
            var json = new StringBuilder("[");
            Native.EnumWindows((window, _) =>
            {
                // Taskbar-like filter: visible and minimized, not a tool window, unowned unless
                // WS_EX_APPWINDOW, not cloaked by DWM, and with a title.
                if (!Native.IsWindowVisible(window) || !Native.IsIconic(window)) return true;
                var style = Native.GetWindowLong(window, Native.GWL_EXSTYLE);
                if ((style & Native.WS_EX_TOOLWINDOW) != 0) return true;
                if (Native.GetWindow(window, Native.GW_OWNER) != IntPtr.Zero && (style & Native.WS_EX_APPWINDOW) == 0) return true;
                int cloaked;
                if (Native.DwmGetWindowAttribute(window, Native.DWMWA_CLOAKED, out cloaked, 4) == 0 && cloaked != 0) return true;
                var title = Native.WindowTitle(window);
                if (title.Length == 0) return true;
                uint windowPid;
                Native.GetWindowThreadProcessId(window, out windowPid);
                // Exclusion checks the window's own pid. The reported pid is the one WindowProcess
                // resolves, or the window's own if that fails.
                if (excludedPids.Contains(windowPid)) return true;
                var pid = windowPid;
                try { pid = Program.WindowProcess(window); } catch (Falha) { }

                if (json.Length > 1) json.Append(',');
                // hwnd is written as a plain number, the form --esperar parses back.
                json.Append("{\"hwnd\":").Append(window.ToInt64()).Append(",\"title\":").Append(Quote(title))
                    .Append(",\"pid\":").Append(pid).Append(",\"exe\":").Append(Quote(Native.ProcessPath(pid))).Append('}');
                return true;
            }, IntPtr.Zero);
            json.Append(']');
            // No BOM, so the output starts with the bracket.
            var stream = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
            stream.Write(json.ToString());
            stream.Flush();
        }

        public static int WaitRestored(IntPtr window)
        {
            // Polls every 50 ms. Returns 3 once the window is gone, or 0 once it is visible and
            // not minimized.
            while (true)
            {
                if (!Native.IsWindow(window)) { Program.Log.WriteLine("A janela fechou."); return 3; }
                if (Native.IsWindowVisible(window) && !Native.IsIconic(window)) { Program.Log.WriteLine("ok"); return 0; }
                Thread.Sleep(50);
            }
        }

        private static string Quote(string text)
        {
            var quoted = new StringBuilder("\"");
            foreach (var ch in text)
            {
                if (ch == '"' || ch == '\\') quoted.Append('\\').Append(ch);
                else if (ch < 0x20) quoted.Append("\\u").Append(((int)ch).ToString("x4"));
                else quoted.Append(ch);
            }
            return quoted.Append('"').ToString();
        }
    }
}
