using System.Diagnostics;
using System.Globalization;
using System.Security.Principal;
using Microsoft.Win32;
using App2;
using Catalog;
using Licensing;
using Resources;
using SceneHost;

namespace App
{
    internal class Program
    {
        /// <summary>
        /// Exit codes used here: 0 success, 1 failed operation or no running copy answered, 2
        /// rejected argument, 3 refused by TestRunGuard. The signature check returns the
        /// SourceOrigin value instead.
        /// </summary>
        private static async Task<int> Main(string[] args)
        {
            if (OperatingSystem.IsWindows() && ConsoleAttach.HasStdOutput())
            {
                ConsoleAttach.EnsureConsoleOutput();
            }

            // A refused link stops the run before any other flag is looked at.
            if (LicenceService.ClassifyArguments(args) == LicenceService.LinkStatus.Refused)
            {
                Console.WriteLine(Strings.oA());
                return 2;
            }

            if (args.Contains(Strings.oa()) || args.Contains(Strings.oB()))
            {
                string value;
                if (args.Contains(Strings.oa()))
                {
                    int sidIndex = Array.IndexOf(args, Strings.ob());
                    // With the SID flag, the next argument is validated, and a flag in last
                    // position passes null. Without it, the current user's SID is used. A null
                    // result ends the run with code 2.
                    value = sidIndex >= 0 ? SidValidator.ValidateSid(sidIndex + 1 < args.Length ? args[sidIndex + 1] : null) : WindowsIdentity.GetCurrent().User.Value;
                    if (value == null)
                    {
                        Console.WriteLine(Strings.oC());
                        return 2;
                    }
                    // Writing under HKLM needs elevation; otherwise CreateSubKey throws and
                    // nothing is recorded.
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.oc()))
                    {
                        key.SetValue(Strings.oD(), value);
                        Console.WriteLine(Strings.od() + value);
                    }
                }
                value = await VirtualCameraInterop.StartVirtualCameraAsync(args.Contains(Strings.oB()));
                Console.WriteLine(Strings.oE() + value);
                return value.StartsWith(Strings.cn()) ? 1 : 0;
            }

            if (args.Contains(Strings.oe()))
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string processPath = Environment.ProcessPath;
                if (processPath != null && processPath.Length > 0 && localAppData.Length > 0)
                {
                    Console.WriteLine(Strings.oF() + string.Join(Strings.Gl(), InstallTraces.Find(processPath, Path.Combine(localAppData, Strings.aF()), Strings.of(), Strings.oG())));
                }
                return 0;
            }

            // Waits up to 15 s for the given process to exit, then continues whether or not it
            // has. An id with no live process throws ArgumentException, which is ignored.
            int? waitFor = RestartPolicy.ReadProcessToWaitFor(args);
            if (waitFor.HasValue)
            {
                int processId = waitFor.GetValueOrDefault();
                try
                {
                    using Process previous = Process.GetProcessById(processId);
                    previous.WaitForExit(15000);
                }
                catch (ArgumentException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }

            string check = GetArgValue(Strings.og(), Strings.g());
            if (check == Strings.Cq())
            {
                return LicenseSelfTest.RunSelfTest();
            }
            if (check == Strings.Bc())
            {
                return SceneLibraryChecks.RunAllChecks();
            }
            if (check == Strings.oH())
            {
                SourceOrigin origin = SignatureVerifier.VerifyAll();
                Console.WriteLine(Strings.oh() + origin.ToString().ToLowerInvariant());
                return (int)origin;
            }

            StoreLocations stores = StoreLocations.Live;
            Func<DateTime> clock = null;
            string pipeSuffix = null;
            LogWriter.Initialize(stores);
            // These handlers only log. They do not stop the process from terminating, and they do
            // not mark task exceptions as observed.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                string prefix = Strings.Pa();
                Exception exception = e.ExceptionObject as Exception;
                LogWriter.Write(prefix + (exception != null ? exception.GetType().Name + Strings.au() + exception.Message : Strings.HY()));
            };
            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                LogWriter.Write($"{Strings.PB()}{e.Exception.GetBaseException().GetType().Name}{Strings.au()}{e.Exception.GetBaseException().Message}");
            };

            SceneLibrary library = new SceneLibrary(Path.Combine(AppContext.BaseDirectory, Strings.Bc()), Path.Combine(stores.Folder, Strings.Bc()), stores.Folder, null, Console.WriteLine);
            string source = null;
            string importFile = GetArgValue(Strings.oI(), Strings.g());
            // Only the first non-empty source counts: file, then id, then raw line. The file path
            // is made absolute because a running copy may resolve relative paths against a
            // different working directory.
            if (importFile != null && importFile.Length > 0)
            {
                source = Strings.oK() + Path.GetFullPath(importFile);
            }
            else
            {
                string importId = GetArgValue(Strings.oi(), Strings.g());
                if (importId != null && importId.Length > 0)
                    source = Strings.oj() + importId;
                else
                {
                    string importLine = GetArgValue(Strings.oJ(), Strings.g());
                    if (importLine != null && importLine.Length > 0)
                        source = importLine;
                }
            }
            if (source != null)
            {
                if (!LineClassifier.IsLineCommand(source))
                {
                    Console.WriteLine(Strings.ok() + source);
                    return 2;
                }
                // A null reply means no running copy answered, so the import runs in this process
                // instead.
                string importReply = PipeIpc.SendPipeRequest(source, pipeSuffix, 1500, 120000, null);
                if (importReply != null) Console.WriteLine(Strings.oL() + importReply);
                else
                {
                    importReply = LineClassifier.RunAsync(source, library, null, () => null).GetAwaiter().GetResult();
                    Console.WriteLine(Strings.ol() + importReply);
                }
                // Exit code 1 when LineClassifier.IsFailure returns true for the reply, whichever process
                // produced it.
                return LineClassifier.IsFailure(importReply) ? 1 : 0;
            }

            string startCommand = null;
            string command = null;
            string linkCode = GetArgValue(Strings.oM(), Strings.g());
            if (linkCode != null && linkCode.Length > 0)
            {
                command = Strings.Mc() + (args.Contains(Strings.om()) ? Strings.oN() : Strings.g()) + linkCode;
            }
            else
            {
                string linkValue = GetArgValue(Strings.Mk(), Strings.g());
                if (linkValue != null && linkValue.Length > 0)
                {
                    command = Strings.MD() + linkValue;
                }
            }
            if (command != null)
            {
                // Lets whichever process handles the command bring its window to the front.
                NativeApi.AllowAnyForegroundWindow();
                string commandReply = PipeIpc.SendPipeRequest(command, pipeSuffix, 1500, 45000, null);
                if (commandReply == null)
                {
                    LicenseManager manager = LicenseManager.Create(stores, clock, Console.WriteLine);
                    commandReply = LicenseRouter.RouteCommandAsync(command, manager, null).GetAwaiter().GetResult();
                    Console.WriteLine(Strings.ol() + commandReply);
                    // Only a locally handled command with this reply goes on into the normal start
                    // with the command attached. Every other outcome ends the run here.
                    if (commandReply == Strings.nZ()) startCommand = command;
                }
                else
                    Console.WriteLine(Strings.oL() + commandReply);
                if (startCommand == null)
                {
                    return commandReply == Strings.nU() || commandReply == Strings.nY() ? 0 : 1;
                }
            }

            if (args.Contains(Strings.on()))
            {
                Console.WriteLine(UpdateFeed.Own);
                return 0;
            }

            int seconds = 0;
            int secondsIndex = Array.IndexOf(args, Strings.FI());
            if (secondsIndex >= 0 && secondsIndex + 1 < args.Length)
            {
                // A non-integer value throws. A flag in last position leaves seconds at 0.
                seconds = int.Parse(args[secondsIndex + 1]);
            }

            string refusal = TestRunGuard.GetAllowedCameraId(args);
            if (refusal != null)
            {
                Console.WriteLine(refusal);
                return 3;
            }

            // Interactive mode: forced by flag, or used when there is no timed run, no control
            // file and no FJ flag.
            bool ui = args.Contains(Strings.oO()) || (seconds == 0 && GetArgValue(Strings.Fi(), Strings.g()).Length == 0 && !args.Contains(Strings.FJ()));
            Mutex mutex = null;
            if (!args.Contains(Strings.Be()) && ui)
            {
                string pipeName = PipeIpc.BuildPipeName(pipeSuffix);
                // The mutex name comes from the pipe name, so one mutex guards one pipe. If
                // another process holds it, wait for its pipe (10000 total, polling every 100) and
                // forward a query. Exit 1 if nothing answers.
                mutex = SingleInstance.TryAcquireMutex(pipeName.Replace('\\', '/'));
                if (mutex == null)
                {
                    string sent = SingleInstance.WaitAndSend(() => NativeApi.IsPipeAvailable(pipeName), QueryPipe, 10000, 100, null);
                    Console.WriteLine(sent != null ? Strings.oL() + sent : Strings.oo());
                    if (sent == null)
                        LogWriter.Write(Strings.oP());
                    return sent == null ? 1 : 0;
                }
                // The mutex is ours, but something is already serving the pipe. Hand over to it
                // and exit 0.
                if (NativeApi.IsPipeAvailable(pipeName))
                {
                    string running = QueryPipe();
                    if (running != null)
                    {
                        Console.WriteLine(Strings.oL() + running);
                        return 0;
                    }
                }
            }

            if (ui)
            {
                App2.PopupMenu.SetMode(App2.PopupMenu.ModeFor(null), null, null);
            }

            // Camera start failures are only logged, and the start continues without it.
            if (!args.Contains(Strings.op()))
            {
                string cameraStatus = await VirtualCameraInterop.StartVirtualCameraAsync(false);
                Console.WriteLine(Strings.oE() + cameraStatus);
                if (cameraStatus.StartsWith(Strings.cn(), StringComparison.Ordinal))
                {
                    LogWriter.Write(Strings.oQ() + cameraStatus);
                }
            }

            // The Be flag skips both the single-instance check and the host, and runs the
            // frame-rate loop below.
            if (!args.Contains(Strings.Be()))
            {
                string scene = GetArgValue(Strings.oq(), library.Selected);
                LaunchOptions opts = new LaunchOptions() { StartCommand = startCommand, Scene = scene, Seconds = seconds, Convert = GetArgValue(Strings.oR(), Strings.ae()),
                    ControlFile = GetArgValue(Strings.Fi(), Strings.g()) is { Length: > 0 } controlFile ? controlFile : null,
                    NoCamera = args.Contains(Strings.op()),
                    Library = library,
                    RestAfter = double.TryParse(GetArgValue(Strings.@or(), Strings.g()), NumberStyles.Float, CultureInfo.InvariantCulture, out double restAfter) && restAfter > 0 ? restAfter : (double?)null, Caller = !args.Contains(Strings.BF()),
                    Webcam = GetArgValue(Strings.oS(), Strings.g()),
                    FakeWebcam = GetArgValue(Strings.BG(), Strings.g()) is { Length: > 0 } fakeWebcam ? fakeWebcam : null,
                    CallerClip = GetArgValue(Strings.Bf(), Strings.g()) is { Length: > 0 } callerClip ? callerClip : null };
                opts.Licence = LicenseManager.Create(stores, clock, Console.WriteLine);
                // The team refresh loop runs only in untimed interactive runs. The revocation
                // checker runs whenever os is absent, including timed runs.
                if (ui && seconds == 0 && !args.Contains(Strings.os()))
                {
                    TeamClaimClient.Create(opts.Licence, stores, Console.WriteLine).StartRefreshLoop();
                }
                if (!args.Contains(Strings.os()))
                {
                    new RevocationChecker(opts.Licence, null, null, new ContentSync(library, opts.Licence, null, null, null).SynchronizeAsync).Start();
                }

                string feedUrl = null;
                bool testUpdates = false;
                string feed = GetArgValue(Strings.oT(), Strings.g());
                if (feed != null && feed.Length > 0)
                {
                    // A valid feed turns on update checks even for timed or non-interactive runs.
                    // An invalid one is reported and ignored.
                    feedUrl = UpdateFeed.ValidateFeedUrl(feed);
                    if (feedUrl == null)
                    {
                        Console.WriteLine(Strings.ot());
                    }
                }
                bool timed = seconds > 0 || GetArgValue(Strings.Fi(), Strings.g()).Length > 0;
                if (feedUrl != null || ui && !timed && !args.Contains(Strings.os()))
                {
                    UpdateInstaller.InstallerOptions installerOptions = new UpdateInstaller.InstallerOptions() { Test = testUpdates };
                    UpdateInstaller installer = new UpdateInstaller(stores.Folder, UpdateFeed.Own, installerOptions);
                    opts.UiOptions.Updates = new UpdateChecker(UpdateFeed.Own, feedUrl, null, installer, testUpdates);
                    opts.UiOptions.Updates.StartBackgroundCheck();
                }
                if (stores.ReadMachineKey)
                {
                    string exePath = Environment.ProcessPath;
                    // The URL scheme is registered only when the machine key is read, and not when
                    // running under the eZ file name.
                    if (exePath != null && exePath.Length > 0 && !Path.GetFileName(exePath).Equals(Strings.eZ(), StringComparison.OrdinalIgnoreCase))
                    {
                        LicenceService.RegisterUrlScheme(exePath, Strings.oG(), null);
                    }
                }
                opts.PipeSuffix = pipeSuffix;
                opts.Ui = ui;
                opts.UiLive = args.Contains(Strings.Er());
                opts.UiSettingsFile = Path.Combine(stores.Folder, Strings.Bb());
                opts.UiOptions.Lang = LanguageSelector.ResolveLanguage(null);
                opts.UiOptions.AtLogin = args.Contains(Strings.oU());
                // The window opens on start only when there were no arguments at all.
                opts.UiOptions.OpenWindow = StartupArguments.HasNoArguments(args);
                Console.WriteLine($"{Strings.mT()}{opts.Licence.State}");
                int code = 0;

                ThreadStart run = () =>
                {
                    code = new SceneHost2(opts).Run();
                };
                // The host gets its own STA thread. After the await above, Main continues on a
                // thread-pool (MTA) thread.
                Thread thread = new Thread(run);
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                thread.Join();
                // Keeps the mutex reachable until the host returns. If it were collected and
                // finalized earlier, single-instance ownership would be released.
                GC.KeepAlive(mutex);
                Console.WriteLine(Strings.ou());
                return code;
            }

            // Raises timer resolution to 1 ms so the short sleeps below land close to the frame
            // deadline.
            NativeMethods.timeBeginPeriod(1);
            TestPattern sink = new TestPattern();
            using CancellationTokenSource cts = new CancellationTokenSource();
            // Ctrl+C ends the loop instead of killing the process, so the frame source is disposed
            // and the closing line is printed.
            Console.CancelKeyPress += OnCancelKeyPress;
            if (seconds > 0) cts.CancelAfter(TimeSpan.FromSeconds(seconds));
            // 33.33 ms per frame at 30 fps.
            const double frameInterval = 1000.0 / 30.0;
            Stopwatch watch = Stopwatch.StartNew();
            Process process = Process.GetCurrentProcess();
            TimeSpan cpuStart = process.TotalProcessorTime;
            double lastFrame = 0, maxGap = 0, nextFrame = 0, windowStart = 0, nextProbe = 0;
            long frames = 0; ulong total = 0;
            FrameSource frameSource = null;
            Console.WriteLine(Strings.oV());
            while (!cts.IsCancellationRequested)
            {
                double now = watch.Elapsed.TotalMilliseconds;
                if (frameSource == null)
                {
                    // Looks for a frame source at most every 250 ms, sleeping 20 ms between
                    // checks. On success the schedule and the window statistics restart.
                    if (now >= nextProbe)
                    {
                        nextProbe = now + 250;
                        frameSource = FrameSource.Open(out string sourceName, false, null);
                        if (frameSource != null)
                        {
                            Console.WriteLine($"{DateTime.Now.ToString(Strings.aK())}{Strings.ov()}{sourceName}{Strings.oW()}");
                            nextFrame = now; windowStart = now;
                            frames = 0; maxGap = 0; lastFrame = now;
                        }
                    }
                    Thread.Sleep(20);
                    continue;
                }
                if (now < nextFrame)
                {
                    double wait = nextFrame - now;
                    // Sleeps to about 1 ms short of the deadline, then spins. For example, 7.6 ms
                    // left gives Sleep(6).
                    if (wait > 2) Thread.Sleep((int)wait - 1);
                    else Thread.SpinWait(200);
                    continue;
                }
                // After a window reset, the gap across the window boundary is not counted.
                if (frames > 0) maxGap = Math.Max(maxGap, now - lastFrame);

                lastFrame = now;
                // The deadline advances from the previous deadline rather than from now, so timing
                // does not drift. After a stall of more than 100 ms it resyncs to now instead of
                // rendering a burst of catch-up frames.
                nextFrame += frameInterval;
                if (nextFrame < now - 100) nextFrame = now + frameInterval;

                sink.Write(frameSource.GetBuffer(), ++total);
                frameSource.Present();
                frames++;
                // Reports every 5 s. For example, 150 frames in 5000 ms gives 30.0 fps, and 250 ms
                // of CPU in 5000 ms gives 5%. CPU can exceed 100% across cores. Working set is
                // shown in MiB.
                if (now - windowStart >= 5000)
                {
                    // Process caches its values until refreshed, so the working set would
                    // otherwise be stale.
                    process.Refresh();
                    double cpu = (process.TotalProcessorTime - cpuStart).TotalMilliseconds;
                    Console.WriteLine($"{DateTime.Now.ToString(Strings.aK())}{Strings.ow()}{total}{Strings.oX()}{(frames * 1000.0 / (now - windowStart)).ToString(Strings.ox())}{Strings.oY()}{maxGap.ToString(Strings.oy())}{Strings.oZ()}{(cpu / (now - windowStart) * 100).ToString(Strings.ox())}{Strings.oz()}{process.WorkingSet64 / 1024 / 1024}{Strings.PA()}");
                    windowStart = now; frames = 0; maxGap = 0;
                    cpuStart = process.TotalProcessorTime;
                }
            }
            frameSource?.Dispose();
            Console.WriteLine(Strings.ou());
            return 0;

            // Uses the first occurrence of name. Returns fallback when name is absent or last. The
            // next argument is taken as the value even if it is another flag.
            string GetArgValue(string name, string fallback = "")
            {
                int index = Array.IndexOf(args, name);
                if (index < 0 || index + 1 >= args.Length)
                {
                    return fallback;
                }
                return args[index + 1];
            }

            string QueryPipe()
            {
                NativeApi.AllowAnyForegroundWindow();
                return PipeIpc.SendPipeRequest(Strings.EQ(), pipeSuffix, 1500, 15000, null);
            }

            void OnCancelKeyPress(object sender, ConsoleCancelEventArgs e)
            {
                // Keeps the process alive so the loop can exit on its own.
                e.Cancel = true;
                cts.Cancel();
            }
        }

    }
}
