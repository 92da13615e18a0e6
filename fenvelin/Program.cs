/*
 * Starts a console client that runs either as a worker or as a driver, chosen by the first
 * command-line argument. Main takes an exclusive lock on a file in the application folder, and
 * Initialize cleans the saved settings, builds configuration and creates the shared ClientServices
 * before either role starts. Failures become exit codes and messages held in static fields. Exit
 * runs from the finally block or on Ctrl+C: it disconnects the services, prints any error and ends
 * the process. Static cursor fields track a temporary block of console rows that ClearTemporary
 * and ClearEntireConsole erase.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.PlatformAbstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using CyvaRa;
using CyvaRa.Wow;
using System.IO;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Microsoft.Extensions.Options;
using CyvaRa.Wow.Simulator.Services;

namespace fenvelin
{
    public class Program
    {
        private const string WEB_HOST = "www.simclient.example";
        private const string NOTIFY_HOST = "sim-notify.example";
        public const int GLONET_IDLE_MS = 180000;

        private static ClientServices _services;
        private static string _appBasePath;
        private static string _csvFolder;
        private static string _logFolder;
        /// <summary>
        /// OriginalCursorOffset is the row where output began, and CursorOffset is the row this
        /// class writes its exit messages at. TemporaryTop and TemporaryHeight mark a block of rows
        /// that ClearTemporary wipes.
        /// </summary>
        public static int OriginalCursorOffset;
        public static int CursorOffset;
        public static int TemporaryTop;
        public static int TemporaryHeight;
        /// <summary>
        /// Passed to Environment.Exit: 0 normal, 1 SimUpgradeException, 2 Ctrl+C, 3 other failure,
        /// 4 HTTP failure.
        /// </summary>
        private static int ExitCode;
        /// <summary>
        /// Exit prints ExitError unless ExitSilent is set or the exit came from Ctrl+C.
        /// ExitErrorIsChill drops the support-request line, and ExitOnKeyPress waits for a key
        /// first.
        /// </summary>
        public static string ExitError;
        public static bool ExitSilent;
        public static bool ExitOnKeyPress;
        public static bool ExitErrorIsChill;

        public static void Main(string[] args)
        {
            // If the first argument is "worker", this is a worker process, not a driver process
            bool isWorker = args != null && args.Length > 0 && args[0] == "worker";
            // Only the literal first argument "debug" sets this, so that run takes the driver
            // path.
            bool isDevelopment = args != null && args.Length > 0 && args[0] == "debug";

            // assume debug == worker, for most dev/debug cases anyway
            if (System.Diagnostics.Debugger.IsAttached) { 
                isWorker = true;
                // Replaces args so that args[1] holds a version for the int.Parse below; without
                // it the parse would index past the end.
                args = new string[] { "worker", new WowSettings().SimVersion.ToString() };
            }

            FileStream file = null;
            ExitCode = 0;

            try
            {
                // Ctrl+C passes fromCancel, which skips clearing, the settings save and error
                // output; Exit then ends the process from inside the handler.
                Console.CancelKeyPress += delegate (object sender, ConsoleCancelEventArgs e)
                {
                    ExitCode = 2;
                    Exit(isWorker, true);
                };

                _appBasePath = PlatformServices.Default.Application.ApplicationBasePath;

                // create a runtime lock that should persist until program exit
                string runtimeLockPath = Path.Combine(_appBasePath, "zamr");
                // Creating the file first means a failed FileMode.Open below can only mean it is
                // held elsewhere.
                if (!File.Exists(runtimeLockPath))
                {
                    File.WriteAllText(runtimeLockPath, "");
                }

                try
                {
                    // FileShare.None makes a second copy started from the same folder fail here;
                    // the handle is held until the finally block disposes it.
                    file = File.Open(runtimeLockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                }
                catch
                {
                    throw new ChillInvalidOperationException("The simulation client is already running. If you want to run multiple on the same machine, copy the entire client folder to another folder and start it from there.");
                }

                Console.ForegroundColor = ConsoleColor.Gray;
                OriginalCursorOffset = Console.CursorTop;

                Initialize(isWorker);

                if (isWorker)
                {
                    // A missing or non-numeric args[1] throws here and ends with exit code 3.
                    int simVersion = int.Parse(args[1]);
                    Worker w = new Worker(_appBasePath, _csvFolder, simVersion, _services);
                    w.Start();
                }
                else
                {
                    Driver d = new Driver(_appBasePath, _services.WowOptions, _services.HttpWeb, isDevelopment);
                    d.StartAsync().Wait();
                }
            }
            catch (Exception e) when (e.IsOfTypes(typeof(SimUpgradeException)))
            {
                // Upgrade exits set no message and log nothing.
                ExitCode = 1;
            }
            catch (Exception e) when (e.AnyOfTypes(typeof(HttpRequestException)))
            {
                // No ExitError is set, so after clearing only the log records the failure;
                // _services is null if Initialize had not finished.
                ClearEntireConsole();
                ExitCode = 4;
                _services?.Logger?.LogExceptionAsync(e).Wait();
            }
            catch (Exception e)
            {
                Exception firstReal = e.GetFirstReal();
                ExitCode = 3;

                // The type test uses the first real inner exception, but the message shown is the
                // outer one; non-critical errors are not logged.
                if (firstReal is INonCriticalException)
                {
                    ExitError = e.Message;
                    ExitErrorIsChill = true;
                }
                else
                {
                    ExitError = string.Format("An unexpected error has occurred: {0}", e.Message);

                    _services?.Logger?.LogExceptionAsync(e).Wait();
                }

                ExitOnKeyPress = true;
            }
            finally
            {
                file?.Dispose();
                // Runs on every path, and Environment.Exit inside means Main never returns
                // normally.
                Exit(isWorker, false);
            }
        }

        private static void Initialize(bool worker)
        {
            // The settings path depends on whether this is a worker.
            string settingsPath = ClientUserSettings.SettingsPath(_appBasePath, worker);

            // retrieve settings
            try
            {
                if (File.Exists(settingsPath))
                {
                    ClientUserSettings.SavedSettings settings = JsonUtility.DeserializeObject<ClientUserSettings.SavedSettings>(File.ReadAllText(settingsPath));

                    // remove all bad runtime entries
                    bool wrote = false;
                    if (settings.ClientUserSettings.ClientRuntimeMs != null)
                    {
                        // ToList takes a copy so that entries can be removed while looping.
                        foreach (var kvp in settings.ClientUserSettings.ClientRuntimeMs.ToList())
                        {
                            // Entries with a CompressionFactor of 0 are removed, and the file is
                            // rewritten only when at least one was removed.
                            if (kvp.Value.CompressionFactor == 0)
                            {
                                settings.ClientUserSettings.ClientRuntimeMs.Remove(kvp.Key);
                                wrote = true;
                            }
                        }
                    }

                    if (wrote)
                    {
                        File.WriteAllText(settingsPath, JsonUtility.SerializeObject(settings, true, true, true));
                    }
                }
            }
            catch
            {
                // delete the file if we fail to read it
                if (File.Exists(settingsPath))
                {
                    // Any read or parse failure, including a null ClientUserSettings, deletes the
                    // file so the defaults below apply.
                    File.Delete(settingsPath);
                }
            }

            // The JSON file is added after the in-memory hosts, so its keys override them; the
            // true flag lets a missing file pass.
            IConfigurationRoot config = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string>
                {
                    ["WowSettings:SimNotifierHost"] = NOTIFY_HOST,
                    ["WowSettings:SimWebHost"] = WEB_HOST,
                })
                .SetBasePath(_appBasePath)
                .AddJsonFile(settingsPath, true)
                .Build();

            _logFolder = Path.Combine(_appBasePath, "logs");

            if (!Directory.Exists(_logFolder))
            {
                Directory.CreateDirectory(_logFolder);
            }

            // Built only after the logs folder exists, because it is given that folder.
            _services = new ClientServices(config, _logFolder);

            // This cache folder is what the worker receives as its CSV folder.
            _csvFolder = Path.Combine(_appBasePath, "cache");
            if (!Directory.Exists(_csvFolder))
            {
                Directory.CreateDirectory(_csvFolder);
            }
        }

        private static void Exit(bool worker, bool fromCancel)
        {
            // clear temporary line(s) first
            if (worker && !fromCancel)
            {
                // Ctrl+C exits skip this clearing.
                ClearTemporary();
                TemporaryHeight = 0;
            }

            if (_services != null)
            {
                // show disconnection line if this was a worker without cancel
                if (worker && !ExitSilent && !fromCancel)
                {
                    // The message is drawn as a 2-row temporary block at CursorOffset so that
                    // ClearTemporary can erase it once DisconnectAsync finishes.
                    Console.SetCursorPosition(0, CursorOffset);
                    TemporaryTop = CursorOffset;
                    TemporaryHeight = 2;
                    Console.WriteLine("Disconnecting...");
                    Console.WriteLine();
                }

                _services.DisconnectAsync().Wait();

                // clear disconnection line if this was a worker without cancel
                if (worker && !fromCancel)
                {
                    ClearTemporary();
                    TemporaryHeight = 0;

                    // Try to save settings
                    try
                    {
                        // Save failures are ignored so that disposal and the exit still happen.
                        _services.SaveUserSettings(_appBasePath, true);
                    }
                    catch
                    {
                        // ignore
                    }
                }

                _services.Dispose();
            }

            if (ExitError != null && !ExitSilent && !fromCancel)
            {
                Console.SetCursorPosition(0, CursorOffset);
                Console.WriteLine();

                // A message such as "An unexpected error has occurred: ..." is written in red
                // below the last lasting output.
                ConsoleUtil.WriteColoredLine(ExitError, ConsoleColor.Red);
                Console.WriteLine();

                if (!ExitErrorIsChill)
                {
                    Console.WriteLine("Please go to the Contact page at simclient.example and submit a technical support request if this error persists.");
                    Console.WriteLine();
                }
            }

            if (ExitOnKeyPress)
            {
                Console.WriteLine("Press any key to exit...");
                Console.ReadKey(true);
            }

            Console.CursorVisible = true;
            Console.ResetColor();

            // Ends the process with whatever code the paths above set, and ExitCode is still 0
            // after a clean run.
            Environment.Exit(ExitCode);
        }

        public static void ClearTemporary()
        {
            // A height of zero means there is nothing to erase.
            if (TemporaryHeight > 0)
            {
                ConsoleUtil.ClearRegion(TemporaryTop, TemporaryHeight);
            }
        }

        public static void ClearEntireConsole()
        {
            ClearTemporary();
            TemporaryHeight = 0;

            Console.SetCursorPosition(0, OriginalCursorOffset);
            // With OriginalCursorOffset 5 and CursorOffset 12, rows 5 through 11 (7 rows) are
            // cleared. Both offsets then return to 5 so later output starts at the top again.
            ConsoleUtil.ClearRegion(OriginalCursorOffset, CursorOffset - OriginalCursorOffset);
            CursorOffset = OriginalCursorOffset;
            TemporaryTop = CursorOffset;
        }
    }
}
