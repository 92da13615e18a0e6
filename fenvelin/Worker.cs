/*
 * Drives a console client for a simulation service: Start prints a header, checks the connection,
 * authenticates, settles a performance mode, connects, and then hands control to the services'
 * worker run with callbacks for status updates and finished runs. Screen layout is shared through
 * Program's CursorOffset and temporary-region values: each writer clears the temporary region,
 * moves to CursorOffset and sets the height of what it prints so the next clear removes it. A
 * background key reader opens a menu, and while _inMenu is set the status callbacks skip drawing.
 * Menu actions change run modes or a Global Network schedule, which is parsed from military-time
 * pairs into a sorted, merged flat list of hour spans and then saved and redrawn. One
 * CancellationTokenSource ends the run and stops further status redraws.
 */
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CyvaRa;
using CyvaRa.Wow;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Queue;
using Microsoft.WindowsAzure.Storage.Blob;
using CyvaRa.Azure;
using CyvaRa.Wow.Simulator;
using CyvaRa.Wow.Simulator.Data;
using CyvaRa.Wow.Simulator.Services;

namespace fenvelin
{
    /// <summary>
    /// The order of these values is relied on. ChooseRunMode adds one to a zero-based menu index,
    /// so Background to Custom are items 0 to 3. ChooseGlobalNetworkMode casts the index directly,
    /// so None is the "Disabled" item at index 0. Reordering or inserting values breaks both
    /// mappings.
    /// </summary>
    public enum RunModes
    {
        None,
        Background,
        Normal,
        Max,
        Custom
    }

    public class Worker
    {
        private readonly string _appBasePath;
        private readonly string _csvFolder;
        private readonly int _driverVersion;
        private readonly ClientServices _services;
        /// <summary>
        /// Guards only the _inMenu flag, which the key-reader task sets and the status writers read
        /// from the run's callbacks.
        /// </summary>
        private object _printLock = new object();
        /// <summary>
        /// Row where WriteRunMode redraws its two lines. It is set once in Start, right after the
        /// connected-user line.
        /// </summary>
        private int _runModeCursorOffset;
        private bool _inMenu;
        /// <summary>
        /// Last status text shown. New text is compared against it so that identical updates cause
        /// no repaint.
        /// </summary>
        private string _status;
        /// <summary>
        /// Set by HandleRunFinished and shown by WriteStatus as the "last completed run" block;
        /// null until the first run finishes, which hides that block.
        /// </summary>
        private SimReport _lastReport;
        private long _lastRunTime;
        /// <summary>
        /// Created in RunWorker and disposed when RunWorker leaves its using block. WriteStatus,
        /// RequestCancellation and ChooseMenuOption read it, so they must run only after RunWorker
        /// has assigned it.
        /// </summary>
        private CancellationTokenSource _tokenSource;

        public Worker(string appPath, string csvFolder, int driverVersion, ClientServices services)
        {
            _appBasePath = appPath;
            _csvFolder = csvFolder;
            _services = services;
            _driverVersion = driverVersion;
        }

        public void Start()
        {
            Console.WriteLine();
            ConsoleUtil.WriteInfoMessage("Gearsmith client ", $"version {_services.WowOptions.Value.SimVersion}", " loaded.");
            Console.WriteLine();
            // Remembers the row below the header so the connected-user line can later be written
            // there.
            Program.CursorOffset = Console.CursorTop;
            Console.WriteLine();
            // Blocks until the connection check finishes; a failure surfaces from Wait wrapped in
            // an AggregateException.
            _services.CheckConnectionAsync().Wait();
            Authenticator authenticator = new Authenticator(_services, _appBasePath);
            // When authentication fails, Start returns with no run mode, connection or worker set
            // up.
            if (!authenticator.Authenticate()) return;
            Console.SetCursorPosition(0, Program.CursorOffset);
            ConsoleUtil.WriteInfoMessage("User ", _services.UserOptions.Value.Username, " connected.");
            Console.WriteLine();
            // The run-mode lines are anchored at this row; WriteRunMode always redraws there
            // later, wherever the cursor has moved since.
            Program.CursorOffset = _runModeCursorOffset = Console.CursorTop;
            // A stored mode of None means no mode has been chosen yet, so the user is asked; any
            // other value is just displayed.
            if (_services.UserOptions.Value.RunMode == fenvelin.RunModes.None)
            {
                ChooseRunMode(true);
            }
            else
            {
                WriteRunMode();
            }
            // These blank lines leave room below the two anchored run-mode lines before the area
            // where status and menus are drawn.
            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine();
            // From here on, the region starting at CursorOffset is the temporary area that status
            // output and menus clear and redraw.
            Program.CursorOffset = Console.CursorTop;
            Program.TemporaryTop = Program.CursorOffset;

            // Blocks on the connection attempt and starts the worker only when the server accepted
            // this client.
            if (ConnectAsync().Result)
            {
                RunWorker();
            }
        }

        private async Task<bool> ConnectAsync()
        {
            // A height of 1 marks the "Connecting..." line as temporary, so the ClearTemporary
            // call after the attempt erases it.
            Program.TemporaryHeight = 1;
            Console.WriteLine("Connecting...");
            bool connected = await _services.ConnectAsync(_appBasePath);
            Program.ClearTemporary();
            Program.TemporaryHeight = 0;
            Console.SetCursorPosition(0, Program.CursorOffset);
            // A refused connection is reported as a client limit. ExitOnKeyPress is set and false
            // is returned, so Start never calls RunWorker.
            if (!connected)
            {
                ConsoleUtil.WriteColoredLine("Could not connect: too many clients already connected.", ConsoleColor.Red);
                Console.WriteLine();
                Console.WriteLine("Free users can have one client, premium can have 25 clients connected.");
                Console.WriteLine();
                // Moving both the anchor and the temporary top below the message keeps the message
                // on screen when later clears run.
                Program.CursorOffset = Program.TemporaryTop = Console.CursorTop;
                Program.ExitOnKeyPress = true;
                return false;
            }

            // Initialization runs only after a successful connect.
            await _services.InitializeAsync();
            return true;
        }

        private void RunWorker()
        {
            // Kept in a field so the menu can cancel it. The using block disposes it once Run
            // returns or throws.
            _tokenSource = new CancellationTokenSource();
            using (_tokenSource)
            {
                try
                {
                    // KeepAlive receives the whole source rather than only its token.
                    _services.KeepAlive(_appBasePath, _tokenSource);
                    // The first status is drawn and the key reader armed before control passes to
                    // Run, so the menu can be opened while it works.
                    WriteStatus();
                    WaitForMenu();
                    string queueName = null;
                    string tableName = null;
                    // Queue and table names are read under QueueLock, the same lock
                    // ChooseGlobalNetworkMode holds while changing settings. When either the queue
                    // or its info is missing, both names stay null and Run receives nulls.
                    lock (_services.QueueLock)
                    {
                        if (_services.DbChunkQueue != null && _services.ChunkQueueInfo != null)
                        {
                            queueName = _services.ChunkQueueInfo.Name;
                            tableName = _services.ChunkTableInfo.Name;
                        }
                    }
                    // Run reports back through three callbacks: HandleRunFinished for completed
                    // runs, SimpleStatus for plain text, and HandleStatus for structured progress
                    // messages.
                    _services.Worker.Run(HandleRunFinished, SimpleStatus, HandleStatus, queueName, tableName, _csvFolder, _tokenSource.Token);
                }
                catch (Exception ex) when (ex.IsOfTypes(typeof(SimUpgradeException)))
                {
                    // An upgrade request wipes the screen, shows the update notice and is
                    // rethrown, so the caller decides how to update.
                    Program.ClearEntireConsole();
                    ShowUpdateMessage();
                    throw;
                }
                catch (Exception ex) when (ex.IsOfTypes(typeof(TaskCanceledException), typeof(OperationCanceledException)))
                {
                }
            }
        }

        /// <summary>
        /// Draws the update notice at the anchor and marks it as a one-line temporary region; the
        /// one-second wait keeps it readable before the exception continues up the stack.
        /// </summary>
        private void ShowUpdateMessage()
        {
            Program.ClearTemporary();
            Program.TemporaryHeight = 0;
            Console.SetCursorPosition(0, Program.CursorOffset);
            ConsoleUtil.WriteColoredLine("An update is required to continue simulating. Exiting and checking for update...", ConsoleColor.Yellow);
            Program.TemporaryHeight = 1;
            Task.Delay(1000).Wait();
        }

        /// <summary>
        /// Empty strings and repeats of the current text are ignored, so only real changes reach
        /// the screen.
        /// </summary>
        private void SimpleStatus(string status)
        {
            if (!string.IsNullOrEmpty(status) && _status != status)
            {
                _status = status;
                WriteStatus();
            }
        }

        private void HandleStatus(SimStatusMessage status)
        {
            //record client runtime
            if (status.TotalMs > 0 && status.Iterations > 0)
            {
                _services.RecordClientRuntime(status.TotalMs, status.Iterations, status.SubSpec, status.Boss, status.IsGlobalNetwork);
            }

            //update status string
            string newStatus = status.Message;
            if (!string.IsNullOrEmpty(newStatus))
            {
                // The message prefix chooses the text. "status_" messages show a running count,
                // with the chunk number added only when it is positive; messages without a known
                // prefix are shown unchanged.
                if (newStatus.StartsWith("status_"))
                {
                    if (status.IsGlobalNetwork)
                    {
                        newStatus = "Running global network sim (your own sims will automatically cancel this)...";
                    }
                    else if (status.ChunkNumber > 0)
                    {
                        newStatus = $"{status.Count} setups of chunk {status.ChunkNumber} processed...";
                    }
                    else
                    {
                        newStatus = $"{status.Count} setups processed...";
                    }
                }
                else if (newStatus.StartsWith("summary_"))
                {
                    if (status.IsGlobalNetwork)
                    {
                        newStatus = "Running global network sim (your own sims will automatically cancel this)...";
                    }
                    else
                    {
                        // "summary_" messages carry the done and total counts after underscores
                        // and need at least three parts; for example "summary_40_200" becomes "40
                        // of 200 setups processed...".
                        string[] chunkStatus = newStatus.Split('_');
                        newStatus = $"{chunkStatus[1]} of {chunkStatus[2]} setups processed...";
                    }
                }

                // Only changed text triggers a redraw, which also keeps frequent progress messages
                // from flickering.
                if (_status != newStatus)
                {
                    _status = newStatus;
                    WriteStatus();
                }
            }
        }

        /// <summary>
        /// Keeps the report and its run time in milliseconds for the summary block, then redraws.
        /// </summary>
        private void HandleRunFinished(SimReport report, long runTimeMs)
        {
            _status = "Simulation complete!";
            _lastReport = report;
            _lastRunTime = runTimeMs;
            WriteStatus();
        }

        private void RequestCancellation()
        {
            // A height of 2 makes the message and its blank line part of the temporary area. Once
            // the token is cancelled, WriteStatus stops drawing, so this message stays visible
            // while the run winds down.
            Program.TemporaryHeight = 2;
            Console.SetCursorPosition(0, Program.CursorOffset);
            ConsoleUtil.WriteColoredLine("cancelling and exiting, please wait...", ConsoleColor.Yellow);
            Console.WriteLine();
            _tokenSource.Cancel();
        }

        private void WriteStatus()
        {
            // While the menu is open, status updates are dropped rather than drawn over it;
            // closing the menu redraws the status.
            lock (_printLock)
            {
                if (_inMenu)
                {
                    return;
                }
            }
            // After cancellation nothing is redrawn, which keeps the cancellation message on
            // screen.
            if (_tokenSource.IsCancellationRequested)
            {
                return;
            }
            Program.ClearTemporary();
            Console.SetCursorPosition(0, Program.CursorOffset);
            // Four rows hold the prompt, a blank, the status and a blank; the report block adds
            // five more: its heading, status, url, run time and a trailing blank.
            Program.TemporaryHeight = 4;
            ConsoleUtil.WriteColoredLine("Press any key to open the main menu at any time.", ConsoleColor.White);
            Console.WriteLine();
            Console.WriteLine(_status ?? "initializing...");
            Console.WriteLine();
            if (_lastReport != null)
            {
                Program.TemporaryHeight += 5;
                Console.WriteLine("last completed run:");
                Console.Write("  status:   ");
                ConsoleUtil.WriteColored(_lastReport.Status.ToString(),
                    _lastReport.Status == SimRunStatuses.Completed ? ConsoleColor.Green :
                    _lastReport.Status == SimRunStatuses.Error ? ConsoleColor.Red :
                    ConsoleColor.Yellow);
                Console.WriteLine();
                Console.WriteLine($"  url:      http://{_services.WowOptions.Value.SimWebHost}/wow/simulator/report/{_lastReport.Id}");
                // Milliseconds are shown as seconds with three decimals, for example 12345 ms as
                // "12.345 sec".
                Console.WriteLine($"  run time: {(_lastRunTime / 1000d).ToString("F3")} sec");
                Console.WriteLine();
            }
        }

        /// <summary>
        /// Starts one key read on a thread-pool task and returns at once. ChooseMenuOption arms the
        /// next read itself, so only one reader waits at a time. When ExitOnKeyPress is set, the
        /// key is consumed and no menu opens.
        /// </summary>
        private void WaitForMenu()
        {
            Task.Run(() =>
            {
                Console.ReadKey(true);
                if (Program.ExitOnKeyPress)
                {
                    return;
                }
                lock (_printLock)
                {
                    _inMenu = true;
                }
                ChooseMenuOption();
            });
        }

        private void ChooseMenuOption()
        {
            Program.ClearTemporary();
            Console.SetCursorPosition(0, Program.CursorOffset);
            Console.WriteLine("Choose a menu option:");
            Console.WriteLine();
            // The returned choice is a zero-based index with the cursor starting on the first
            // item, so case 0 is "1. Exit". Index 5, Cancel, matches no case and only closes the
            // menu.
            int opt = ConsoleUtil.ReadMenuChoice(0, true,
                "1. Exit           (cancel current simulation then exit)",
                "2. Change Mode    (choose faster sims or less computer slowdown)",
                "3. Change User    (log out and exit -- restart the client to re-login)",
                "4. Clear Queue    (cancel all pending and running sims, then exit)",
                "5. Global Network (contribute idle CPU time to the Cause!)",
                "6. Cancel         (close this menu without doing anything)");
            switch (opt)
            {
                case 0: //Exit
                    RequestCancellation();
                    break;
                case 1: //Change Mode
                    ChooseRunMode(false);
                    break;
                // Clearing the name and token and saving them forces a new sign-in on the next
                // start. This client still exits, through RequestCancellation. It disconnects
                // first, while the disconnect request can still carry the credentials.
                case 2: //Change User
                    _services.DisconnectAsync().Wait();
                    _services.UserOptions.Value.Username = null;
                    _services.UserOptions.Value.Token = null;
                    _services.SaveUserSettings(_appBasePath, true);
                    Console.SetCursorPosition(0, Program.CursorOffset);
                    ConsoleUtil.WriteColoredLine("You have been logged out.", ConsoleColor.Cyan);
                    Console.WriteLine();
                    Program.CursorOffset = Program.TemporaryTop = Console.CursorTop;
                    Program.ExitOnKeyPress = true;
                    RequestCancellation();
                    break;
                case 3: //Clear Queue
                    // The menu flag is cleared before drawing, because WriteStatus draws nothing
                    // while it is set. Whether clearing succeeds or fails, cancellation follows,
                    // and the early return skips re-arming the key reader.
                    _status = "Cancelling all simulations...";
                    lock (_printLock)
                    {
                        _inMenu = false;
                    }
                    WriteStatus();
                    try
                    {
                        ClearQueuesAsync().Wait();
                    }
                    catch
                    {
                        _status = "Error clearing queues.";
                        WriteStatus();
                    }
                    finally
                    {
                        RequestCancellation();
                    }
                    return;
                case 4: //Global Network
                    ChooseGlobalNetworkMode(false);
                    break;
            }
            // Closing the menu redraws the status. A new key reader is armed only when nothing
            // cancelled the run, so Exit, Change User and Clear Queue end the menu loop.
            lock (_printLock)
            {
                _inMenu = false;
            }
            WriteStatus();
            if (!_tokenSource.IsCancellationRequested)
            {
                WaitForMenu();
            }
        }

        private async Task ClearQueuesAsync()
        {
            await _services.ClearQueuesAsync();
        }

        private void WriteRunMode()
        {
            // The cursor row is saved and restored so redrawing the anchored lines does not move
            // where later output continues.
            int top = Console.CursorTop;
            Console.SetCursorPosition(0, _runModeCursorOffset);
            // Two rows are cleared: the performance-mode line and the Global Network line.
            ConsoleUtil.ClearRegion(_runModeCursorOffset, 2);
            if (_services.UserOptions.Value.RunMode == fenvelin.RunModes.Custom)
            {
                ConsoleUtil.WriteInfoMessage("Running on ", _services.UserOptions.Value.Threads, " thread(s).");
            }
            else
            {
                ConsoleUtil.WriteInfoMessage("Running in ", _services.UserOptions.Value.RunMode, " performance mode.");
            }
            Console.WriteLine();
            if (_services.UserOptions.Value.GlobalNetworkRunMode == fenvelin.RunModes.None)
            {
                ConsoleUtil.WriteInfoMessage("Global Network is ", "disabled", ".");
            }
            else
            {
                ConsoleUtil.WriteInfoMessage("Global Network is ", "enabled", ", ");
                if (_services.UserOptions.Value.GlobalNetworkRunMode == fenvelin.RunModes.Custom)
                {
                    ConsoleUtil.WriteInfoMessage("", _services.UserOptions.Value.GlobalNetworkThreads, " threads, ");
                }
                else
                {
                    ConsoleUtil.WriteInfoMessage("", _services.UserOptions.Value.GlobalNetworkRunMode, " mode, ");
                }
                // The schedule is a flat list of start and end hours taken in pairs. For example,
                // [0, 6, 22, 24] prints as "0000-0600, 2200-2400". An empty or null schedule
                // prints as always on.
                if (_services.UserOptions.Value.GlobalNetworkSchedule?.Count > 0)
                {
                    List<string> times = new List<string>();
                    List<double> raw = _services.UserOptions.Value.GlobalNetworkSchedule;
                    for (int i = 0; i < raw.Count; i += 2)
                    {
                        times.Add($"{HourToMilitaryString(raw[i])}-{HourToMilitaryString(raw[i + 1])}");
                    }
                    ConsoleUtil.WriteInfoMessage("", string.Join(", ", times), ".");
                }
                else
                {
                    ConsoleUtil.WriteInfoMessage("", "always on", ".");
                }
            }
            Console.SetCursorPosition(0, top);
        }

        /// <summary>
        /// Shows the performance-mode menu at the anchor and stores the choice, asking for a thread
        /// count when Custom is picked. It then applies the mode, saves the settings and redraws
        /// the mode lines.
        /// </summary>
        private void ChooseRunMode(bool topSpace)
        {
            Program.ClearTemporary();
            // The height counts the prompt and its blank line, plus the optional leading blank
            // line when topSpace is set.
            Program.TemporaryHeight = 2 + (topSpace ? 1 : 0);
            Console.SetCursorPosition(0, Program.CursorOffset);
            if (topSpace)
            {
                Console.WriteLine();
            }
            Console.WriteLine("Choose the performance mode you want your client to use:");
            Console.WriteLine();
            // The enum value is mapped to a menu index. Background (1) is item 0, so the index is
            // the enum value minus one. None (0) has no menu item and starts the cursor on Normal.
            // The assignment after the menu adds one back.
            int opt = (int)_services.UserOptions.Value.RunMode;
            opt = opt == 0 ? 1 : opt - 1;
            opt = ConsoleUtil.ReadMenuChoice(opt, false,
                 "1. Background  (long simulations but your computer won't slow down)",
                 "2. Normal      (medium speed simulations, gaming at the same time will slow down)",
                 "3. Max         (fast simulations but your computer will be slow while simulating)",
                 "4. Custom      (specify thread count manually)");
            // Adding one reverses the offset; for example, picking "3. Max" returns index 2 and
            // stores Max (3).
            _services.UserOptions.Value.RunMode = (RunModes)(opt + 1);
            if (_services.UserOptions.Value.RunMode == fenvelin.RunModes.Custom)
            {
                // The upper bound is the processor count, but never below 1. The prompt row is
                // cleared and asked again until a whole number in range is entered.
                int procCount = Math.Max(1, Environment.ProcessorCount);
                bool valid = false;
                int lineTop = Console.CursorTop;
                Program.TemporaryHeight++; //adding to height on next console line
                while (!valid)
                {
                    ConsoleUtil.ClearRegion(lineTop, 1);
                    Console.Write("Enter a thread count between ");
                    ConsoleUtil.WriteColored("1", ConsoleColor.White);
                    Console.Write(" and ");
                    ConsoleUtil.WriteColored(procCount.ToString(), ConsoleColor.White);
                    Console.Write(": ");
                    string line = Console.ReadLine();
                    if (int.TryParse(line, out int newThreads) && newThreads >= 1 && newThreads <= procCount)
                    {
                        _services.UserOptions.Value.Threads = newThreads;
                        valid = true;
                    }
                }
            }
            else
            {
                // Non-custom modes store 0 threads. The false argument below marks this as the
                // regular mode; ChooseGlobalNetworkMode passes true.
                _services.UserOptions.Value.Threads = 0;
            }
            _services.SetThreadCount(false, _services.UserOptions.Value.RunMode, _services.UserOptions.Value.Threads);
            // The settings are saved before the temporary area is cleared and the mode lines
            // redrawn, so a new start picks up the choice.
            _services.SaveUserSettings(_appBasePath, true);
            Program.ClearTemporary();
            Program.TemporaryHeight = 0;
            WriteRunMode();
        }

        private void ChooseGlobalNetworkMode(bool topSpace)
        {
            Program.ClearTemporary();
            Program.TemporaryHeight = 2 + (topSpace ? 1 : 0);
            Console.SetCursorPosition(0, Program.CursorOffset);
            if (topSpace)
            {
                Console.WriteLine();
            }
            Console.WriteLine("Choose a Global Network mode:");
            Console.WriteLine();
            // The menu index is cast straight to a mode: index 0 is None (Disabled) and index 4 is
            // Custom. The cursor starts on the current mode.
            RunModes mode = (RunModes)ConsoleUtil.ReadMenuChoice((int)_services.UserOptions.Value.GlobalNetworkRunMode, false,
                 "1. Disabled    (do not run Global Network simulations on this computer)",
                 "2. Background  (long simulations but your computer won't slow down)",
                 "3. Normal      (medium speed simulations, gaming at the same time will slow down)",
                 "4. Max         (fast simulations but your computer will be slow while simulating)",
                 "5. Custom      (specify thread count manually)");
            // Both stay at their defaults unless Custom or a schedule is entered; a Disabled
            // choice saves zero threads and an empty schedule.
            int threads = 0;
            List<double> schedule = new List<double>();
            if (mode == fenvelin.RunModes.Custom)
            {
                int procCount = Math.Max(1, Environment.ProcessorCount);
                bool valid = false;
                int top = Console.CursorTop;
                Program.TemporaryHeight++;
                while (!valid)
                {
                    ConsoleUtil.ClearRegion(top, 1);
                    Console.Write("Enter a thread count between ");
                    ConsoleUtil.WriteColored("1", ConsoleColor.White);
                    Console.Write(" and ");
                    ConsoleUtil.WriteColored(procCount.ToString(), ConsoleColor.White);
                    Console.Write(": ");
                    string line = Console.ReadLine();
                    if (int.TryParse(line, out int newThreads) && newThreads >= 1 && newThreads <= procCount)
                    {
                        threads = newThreads;
                        valid = true;
                    }
                }
            }
            else
            {
                threads = 0;
            }
            Program.ClearTemporary();
            Program.TemporaryHeight = 0;
            // A disabled network skips the schedule prompt entirely.
            if (mode != fenvelin.RunModes.None)
            {
                if (topSpace)
                {
                    Console.WriteLine();
                }
                Console.WriteLine("Enter a Global Network daily schedule:");
                Console.WriteLine("Leave blank for always on, or enter pairs of start and end times (see examples).");
                Console.WriteLine("Use military format, in the time zone of this computer.");
                ConsoleUtil.WriteColoredLine("example 1: 2200-0600              10pm to 6am daily", ConsoleColor.DarkGray);
                ConsoleUtil.WriteColoredLine("example 2: 0000-0700, 1000-1730   midnight to 7am, and 10am to 5:30pm daily", ConsoleColor.DarkGray);
                Console.WriteLine();
                // Six rows cover the heading, the two instruction lines, two examples and a blank,
                // plus one when topSpace is set. Two more cover the reserved row and the input
                // row.
                Program.TemporaryHeight = 6 + (topSpace ? 1 : 0);
                bool valid = false;
                int top = Console.CursorTop;
                Program.TemporaryHeight += 2;
                // This blank row is kept for an error message. On a bad entry, two rows from top
                // are cleared, the error is written in the reserved row, and the prompt appears
                // again just below it.
                Console.WriteLine();
                while (!valid)
                {
                    Console.Write("schedule: ");
                    string line = Console.ReadLine().Trim();
                    try
                    {
                        // A blank entry parses to an empty list, which WriteRunMode shows as
                        // always on.
                        schedule = ParseSchedule(line);
                        valid = true;
                    }
                    catch (FormatException)
                    {
                        ConsoleUtil.ClearRegion(top, 2);
                        ConsoleUtil.WriteColoredLine("Invalid format. See examples or ask for help on our forums.", ConsoleColor.Red);
                    }
                }
                Program.ClearTemporary();
                Program.TemporaryHeight = 0;
            }

            // The mode, threads and schedule are changed together under QueueLock, the same lock
            // RunWorker takes to read the queue settings.
            lock (_services.QueueLock)
            {
                _services.UserOptions.Value.GlobalNetworkRunMode = mode;
                _services.UserOptions.Value.GlobalNetworkThreads = threads;
                _services.UserOptions.Value.GlobalNetworkSchedule = schedule;
                _services.SetThreadCount(true, mode, threads);
            }
            _services.SaveUserSettings(_appBasePath, true);
            WriteRunMode();
        }

        /// <summary>
        /// Turns text such as "2200-0600, 1000-1730" into a flat list of start and end hours,
        /// sorted by start and with overlapping spans joined. Blank or whitespace input gives an
        /// empty list. Any malformed chunk throws FormatException, which ChooseGlobalNetworkMode
        /// catches to ask again.
        /// </summary>
        internal List<double> ParseSchedule(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return new List<double>();
            }

            List<Tuple<double, double>> result = new List<Tuple<double, double>>();
            raw = raw.Trim();
            foreach (string chunk in raw.Split(','))
            {
                // Colons are removed, and the chunk is split on spaces and dashes; only the first
                // and last parts are used. So "22:00 - 06:00" gives "2200" and "0600", even though
                // the split leaves empty strings between them.
                string[] arr = chunk.Trim().Replace(":", "").Split(new char[] { ' ', '-' });
                if (arr.Length < 2)
                {
                    throw new FormatException();
                }
                string start = arr[0], end = arr[arr.Length - 1];
                // Each end must be exactly four digits, so "700-0800" or "07a0-0800" are rejected
                // here.
                if (start.Length != 4 || end.Length != 4 || start.Any(x => !char.IsDigit(x)) || end.Any(x => !char.IsDigit(x)))
                {
                    throw new FormatException();
                }
                double startDecimal = ParseMilitaryHour(start);
                double endDecimal = ParseMilitaryHour(end);
                if (startDecimal < 0 || endDecimal < 0)
                {
                    throw new FormatException();
                }
                // A start later than the end wraps past midnight and becomes two spans; for
                // example, 2200-0600 gives (0, 6) and (22, 24). An equal start and end adds no
                // span.
                if (startDecimal > endDecimal)//overnight spans midnight
                {
                    result.Add(new Tuple<double, double>(0, endDecimal));
                    result.Add(new Tuple<double, double>(startDecimal, 24));
                }
                else if (startDecimal < endDecimal)
                {
                    result.Add(new Tuple<double, double>(startDecimal, endDecimal));
                }
            }
            // Sorting by start is required for the join loop below, which only compares
            // neighbours.
            result.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            // The loop walks forwards and looks at the same index again after a join, so a span
            // is compared with everything joined before it. Spans that touch or overlap are
            // joined, keeping the later end. For example, (0, 7) and (5, 6) become (0, 7), and
            // (0, 6) and (6, 8) become (0, 8).
            for (int i = 1; i < result.Count; i++)
            {
                Tuple<double, double> range = result[i];
                Tuple<double, double> previousRange = result[i - 1];
                if (range.Item1 <= previousRange.Item2)
                {
                    result[i - 1] = new Tuple<double, double>(previousRange.Item1, Math.Max(previousRange.Item2, range.Item2));
                    result.RemoveAt(i);
                    i--;
                }
            }
            // The spans are flattened into start, end pairs, which WriteRunMode reads two at a
            // time.
            List<double> real = new List<double>();
            foreach (Tuple<double, double> range in result)
            {
                real.Add(range.Item1);
                real.Add(range.Item2);
            }
            return real;
        }

        /// <summary>
        /// Converts four digits "HHMM" into decimal hours, for example "0730" gives 7.5. It returns
        /// -1 for an hour above 24, a minute above 59, or 24 with nonzero minutes, so "2400" is the
        /// only accepted end-of-day value.
        /// </summary>
        private double ParseMilitaryHour(string raw)
        {
            // A single leading zero is dropped from each two-digit part before parsing; "00"
            // becomes "0", which parses as 0.
            string rawHour = raw.Substring(0, 2);
            if (rawHour[0] == '0')
            {
                rawHour = rawHour.Substring(1);
            }
            if (!int.TryParse(rawHour, out int hour))
            {
                return -1;
            }
            string rawMin = raw.Substring(2);
            if (rawMin[0] == '0')
            {
                rawMin = rawMin.Substring(1);
            }
            if (!int.TryParse(rawMin, out int minute))
            {
                return -1;
            }
            if (hour > 24)
            {
                return -1;
            }
            if (minute > 59 || (hour == 24 && minute != 0))
            {
                return -1;
            }
            return hour + minute / 60d;
        }

        /// <summary>
        /// Formats decimal hours back into four digits, for example 17.5 as "1730". Minutes are
        /// rounded by Convert.ToInt32, which rounds halves to even.
        /// </summary>
        private string HourToMilitaryString(double hour)
        {
            int iHour = (int)hour;
            int minute = Convert.ToInt32((hour - iHour) * 60);
            return $"{iHour.ToString().PadLeft(2, '0')}{minute.ToString().PadLeft(2, '0')}";
        }
    }
}
