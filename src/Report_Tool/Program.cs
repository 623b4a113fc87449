/*
 * Runs a console menu that logs into a game server with stored credentials, downloads the user's
 * transfer or scouting reports, and saves them as JSON and as a spreadsheet. It can also reload a
 * saved JSON file and export it again. Account details and tool settings live in info.json and
 * settings.json in the working directory; they are read once at start, or prompted for when
 * missing, and kept in static fields that every menu action reads. A download first calls
 * GoToReportPage, which logs in and opens the first list page. A Process method then reads that
 * page from the handler, fetches the remaining pages and fills the report objects before export.
 * Fatal errors print details, wait for a key and end the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Text.Unicode;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Report_Tool.Properties;

namespace Report_Tool
{
    /// <summary>
    /// Every member is static, so state carries over between menu rounds: a list loaded or
    /// downloaded in one round stays until a later option replaces it.
    /// </summary>
    public class Program
    {
        #region fields

        /// <summary>
        /// Login data (ServerURL, UserName, Password). It is read from info.json with default
        /// serializer options and rewritten only by SaveLoginInfoToJson and ChangeAccountInfo.
        /// </summary>
        private static TrProfileArgs s_tr { get; set; } = new TrProfileArgs();
        /// <summary>
        /// Passed to each new RequestHandler and read directly by the fetch loops for the delay
        /// bound and concurrency. Reading it back needs s_jsonOptions, because its string enum
        /// converter matches how Language is written.
        /// </summary>
        private static ToolSetting s_setting { get; set; } = new ToolSetting();
        /// <summary>
        /// The report lists are replaced by the Process methods or by PromptGetJson. The
        /// spreadsheet and JSON exports read whatever the lists hold at that moment.
        /// </summary>
        private static List<TransferReport> s_transferReports { get; set; } = new List<TransferReport>();
        private static List<TroopReport> s_troopReports { get; set; } = new List<TroopReport>();
        /// <summary>
        /// Name taken from a loaded JSON file name when it differs from the logged-in user.
        /// ExportToExcel uses it for one export and then resets it to empty.
        /// </summary>
        private static string s_tempName { get; set; } = "";

        #endregion

        #region Properties

        /// <summary>
        /// Paths are rebuilt from the current directory on every access, so the files follow the
        /// directory the program is started from.
        /// </summary>
        private static string s_projPath => Directory.GetCurrentDirectory();

        private static string s_filePath => s_projPath + "\\reports\\";

        /// <summary>
        /// Evaluated afresh on each read. The JSON and spreadsheet from one menu action can
        /// therefore carry timestamps a few seconds apart. The time uses dots instead of colons,
        /// which PromptGetJson's file name pattern expects.
        /// </summary>
        private static string s_baseFileName
        {
            get
            {
                return $"_reports {DateTime.Now:yyyy-MM-dd HH.mm.ss}";
            }
        }

        private static string s_infoPath => s_projPath + "\\info.json";

        private static string s_settingPath => s_projPath + "\\settings.json";

        /// <summary>
        /// Query value placed after opt= for the transfer list, reused unchanged for every further
        /// list page.
        /// </summary>
        private static string s_transferOpt => "AAALAAwADQAOAA==";

        private static string s_scoutOpt => "AAAAAA8AEAARAA==";

        /// <summary>
        /// Builds a new options object on each access: indented output, null properties left out,
        /// all Unicode ranges written unescaped, and enums written and read by name.
        /// </summary>
        internal static JsonSerializerOptions s_jsonOptions
        {
            get
            {
                var jsonOptions = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    IgnoreNullValues = true,
                    Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
                };
                jsonOptions.Converters.Add(new JsonStringEnumConverter());
                return jsonOptions;
            }
        }

        #endregion Properties

        #region methods

        #region Main

        /// <summary>
        /// OpenFileDialog in PromptGetJson needs a single-threaded apartment thread, which this
        /// attribute gives the main thread.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) Console.InputEncoding = Encoding.Unicode;
            Console.OutputEncoding = Encoding.UTF8;
            Console.Write(Resources.start);

            // An existing info.json is read as is; a missing one starts the URL, name and password
            // prompts and writes the file. A read or parse failure goes to HandleError, which
            // exits the process, so the return after it is never reached.
            if (File.Exists(s_infoPath))
            {
                try
                {
                    string content = File.ReadAllText(s_infoPath);
                    s_tr = JsonSerializer.Deserialize<TrProfileArgs>(content);
                }
                catch (Exception e)
                {
                    HandleError(Resources.Read + " info.json", e);
                    return;
                }
            }
            else
            {
                SaveLoginInfoToJson();
            }

            // Same handling for settings.json. A missing file runs all four setting prompts and
            // saves them before the menu appears.
            if (File.Exists(s_settingPath))
            {
                try
                {
                    string content = File.ReadAllText(s_settingPath);
                    s_setting = JsonSerializer.Deserialize<ToolSetting>(content, s_jsonOptions);
                }
                catch (Exception e)
                {
                    HandleError(Resources.Read + " settings.json", e);
                    return;
                }
            }
            else
            {
                SaveSettingsToJson();
            }

            while (true)
            {
                // A new handler for each operation takes the URL and settings as they are now,
                // after any change in menus 3 and 4, and a token that no earlier Escape cancelled.
                RequestHandler handler = new RequestHandler(s_tr.ServerURL, s_setting);
                int op = PromptGetOperation();

                // Options 1 and 2 download, 3 and 4 edit stored data, and 5 and 6 reload a JSON
                // file and export it again. PromptGetOperation returns only 1 to 7, so the default
                // branch is reached by 7 and ends Main.
                switch (op)
                {
                    case 1:
                    {
                        Console.WriteLine("\r\n" + Resources.Hint + "\r\n");
                        // Must run before processing: it leaves the first transfer list page in
                        // handler.Response, which ProcessTransferReports parses first. A failed
                        // login ends the process inside this call.
                        GoToReportPage(handler, "other?opt=" + s_transferOpt);
                        try
                        {
                            // Task.Run with an async lambda returns a task that completes with the
                            // whole ProcessTransferReports, so WaitAll holds the menu until
                            // parsing ends. Failures arrive wrapped in an AggregateException.
                            Task.WaitAll(Task.Run(() => ProcessTransferReports(handler)));
                        }
                        catch (Exception e)
                        {
                            HandleError(Resources.ParseReports, e);
                            return;
                        }
                        // Orders rows by sender alliance, then sender name. The ?. lets reports
                        // without a Sender be sorted; their null keys are placed ahead of the
                        // others.
                        s_transferReports = s_transferReports.OrderBy(r => r.Sender?.Alliance).ThenBy(r => r.Sender?.PlayerName) .ToList();
                        CreateFolderIfNotExist();
                        // The spreadsheet is written before the JSON. A spreadsheet error ends the
                        // process inside ExportToExcel, so no JSON is written. A missing Excel
                        // registration only skips the spreadsheet, and the JSON is still saved.
                        ExportToExcel(true);
                        try
                        {
                            ReportUtility.ExportToJson(s_transferReports, s_filePath + s_tr.UserName + " transfer" + s_baseFileName + ".json");
                        }
                        catch (Exception e)
                        {
                            HandleError(Resources.ExportReportJson, e);
                            return;
                        }
                        break;
                    }
                    case 2:
                    {
                        GoToReportPage(handler, "scouting?opt=" + s_scoutOpt);
                        try
                        {
                            Task.WaitAll(Task.Run(() => ProcessScoutReports(handler)));
                        }
                        catch (Exception e)
                        {
                            // WaitAll wraps failures in an AggregateException. Each inner message
                            // and stack trace is printed here, before HandleError prints the outer
                            // exception and exits.
                            if (e is AggregateException all_e)
                            {
                                foreach (Exception innerEx in all_e.InnerExceptions)
                                {
                                    Console.WriteLine(innerEx.Message);
                                    Console.WriteLine(innerEx.StackTrace);
                                }
                            }
                            HandleError(Resources.ParseReports, e);
                            return;
                        }
                        CreateFolderIfNotExist();
                        // Scout rows are ordered by report time alone.
                        s_troopReports = s_troopReports.OrderBy(r => r.CreatedOn).ToList();
                        ExportToExcel(false);
                        try
                        {
                            ReportUtility.ExportToJson(s_troopReports, s_filePath + s_tr.UserName + " scout" + s_baseFileName + ".json");
                        }
                        catch (Exception e)
                        {
                            HandleError(Resources.ExportReportJson, e);
                            return;
                        }
                        break;
                    }
                    case 3:
                    {
                        ChangeAccountInfo();
                        break;
                    }
                    case 4:
                    {
                        ChangeSettings();
                        break;
                    }
                    case 5:
                    {
                        if (PromptGetJson(true)) ExportToExcel(true);
                        break;
                    }
                    case 6:
                    {
                        if (PromptGetJson(false)) ExportToExcel(false);
                        break;
                    }
                    default:
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// First-run prompts. The URL and name prompts repeat until valid, the password is taken as
        /// typed, and all three values are written to info.json in one call.
        /// </summary>
        private static void SaveLoginInfoToJson()
        {
            s_tr.ServerURL = PromptGetServerURL();
            s_tr.UserName = PromptGetUserName();
            Console.WriteLine("\r\n" + Resources.NewPw);
            s_tr.Password = Console.ReadLine();
            File.WriteAllText(s_infoPath, JsonSerializer.Serialize(s_tr, s_jsonOptions));
        }

        /// <summary>
        /// Each of the four prompts repeats until its input is valid. The file is written once,
        /// after all four have answered.
        /// </summary>
        private static void SaveSettingsToJson()
        {
            s_setting.MaximumConcurrentTasks = PromptGetSpeed();
            s_setting.TaskTimeout = PromptGetTimeout();
            s_setting.RandomDelayUpperBound = PromptGetDelay();
            s_setting.Language = PromptGetLanguage();
            File.WriteAllText(s_settingPath, JsonSerializer.Serialize(s_setting, s_jsonOptions));
        }

        private static void CreateFolderIfNotExist()
        {
            if (!Directory.Exists(s_filePath))
            {
                Directory.CreateDirectory(s_filePath);
            }
        }

        #endregion

        #region Settings

        /// <summary>
        /// Repeats until the input parses to a number from 1 to 7. Inputs such as "0", "8" or "abc"
        /// print InvalidInput and show the menu again.
        /// </summary>
        private static int PromptGetOperation()
        {
            Console.Write(Resources.operations);
            int input;
            while(!int.TryParse(Console.ReadLine(), out input) || input < 1 || input > 7)
            {
                Console.WriteLine(Resources.InvalidInput);
                Console.Write(Resources.operations);
            }
            return input;
        }

        private static int PromptGetSettings()
        {
            Console.Write(Resources.settings);
            int input;
            while (!int.TryParse(Console.ReadLine(), out input) || input < 1 || input > 6)
            {
                Console.WriteLine(Resources.InvalidInput);
                Console.Write(Resources.settings);
            }
            return input;
        }

        /// <summary>
        /// Edits local copies, so nothing changes until option 5 copies them into s_setting and
        /// writes settings.json. Option 6 leaves only on an exact, case-sensitive "Y", dropping the
        /// copies; any other answer returns to the menu. The prompts show the saved value as
        /// current, not an unsaved pending one.
        /// </summary>
        private static void ChangeSettings()
        {
            int speed = s_setting.MaximumConcurrentTasks;
            int delay = s_setting.RandomDelayUpperBound;
            int timeout = s_setting.TaskTimeout;
            do
            {
                switch (PromptGetSettings())
                {
                    case 1:
                    {
                        speed = PromptGetSpeed();
                        break;
                    }
                    case 2:
                    {
                        timeout = PromptGetTimeout();
                        break;
                    }
                    case 3:
                    {
                        delay = PromptGetDelay();
                        break;
                    }
                    case 4:
                    {
                        break;
                    }
                    case 5:
                    {
                        s_setting.MaximumConcurrentTasks = speed;
                        s_setting.TaskTimeout = timeout;
                        s_setting.RandomDelayUpperBound = delay;
                        File.WriteAllText(s_settingPath, JsonSerializer.Serialize(s_setting, s_jsonOptions));
                        Console.WriteLine(Resources.SaveSuccess);
                        return;
                    }
                    case 6:
                    {
                        Console.WriteLine(Resources.ConfirmDiscard);
                        if (Console.ReadLine() == "Y")
                        {
                            return;
                        }
                        break;
                    }
                }
            }
            while (true);

        }

        /// <summary>
        /// Accepts any whole number from zero up; negatives and non-numbers repeat the prompt. The
        /// success message is printed before anything is saved.
        /// </summary>
        private static int PromptGetSpeed()
        {
            Console.WriteLine($"\r\n{Resources.CurrentConcurrent} {s_setting.MaximumConcurrentTasks}");
            Console.WriteLine(Resources.NewConcurrent);
            int input;
            // Zero is accepted here: like 1, it makes the handler send one request at a time.
            while (!int.TryParse(Console.ReadLine(), out input) || input < 0)
            {
                Console.WriteLine(Resources.ErrorSpeed);
                Console.WriteLine("\r\n" + Resources.NewConcurrent);
            }
            Console.WriteLine(Resources.SpeedSaveSuccess);
            return input;
        }

        /// <summary>
        /// Accepts 5 or more; for example "4" or "abc" repeats the prompt.
        /// </summary>
        private static int PromptGetTimeout()
        {
            Console.WriteLine($"\r\n{Resources.CurrentTimeout} {s_setting.TaskTimeout}");
            Console.WriteLine(Resources.NewTimeout);
            int input;
            while (!int.TryParse(Console.ReadLine(), out input) || input < 5)
            {
                Console.WriteLine(Resources.ErrorTimeout);
                Console.WriteLine("\r\n" + Resources.NewTimeout);
            }
            Console.WriteLine(Resources.TimeoutSaveSuccess);
            return input;
        }

        /// <summary>
        /// The one-at-a-time fetch loop treats this bound as seconds and multiplies it by 1000 for
        /// its pause. A value of zero makes that pause zero.
        /// </summary>
        private static int PromptGetDelay()
        {
            Console.WriteLine($"\r\n{Resources.CurrentDelay} {s_setting.RandomDelayUpperBound}");
            Console.WriteLine(Resources.NewDelay);
            int input;
            while (!int.TryParse(Console.ReadLine(), out input) || input < 0)
            {
                Console.WriteLine(Resources.ErrorDelay);
                Console.WriteLine("\r\n" + Resources.NewDelay);
            }
            Console.WriteLine(Resources.SaveDelaySuccess);
            return input;
        }

        /// <summary>
        /// Accepts 1 up to the number of UILanguage members and casts the number straight to the
        /// enum, so entry n means the member whose value is n. With three members, "0" and "4" are
        /// refused and "3" is accepted.
        /// </summary>
        private static UILanguage PromptGetLanguage()
        {
            Console.WriteLine($"\r\n{Resources.CurrentLang} {s_setting.Language}");
            Console.WriteLine(Resources.languages);
            int input;
            int maxChoice = Enum.GetValues(typeof(UILanguage)).Length;
            while (!(int.TryParse(Console.ReadLine(), out input) && input <= maxChoice) || input < 1)
            {
                Console.WriteLine(Resources.InvalidInput);
                Console.WriteLine("\r\n" + Resources.languages);
            }
            Console.WriteLine(Resources.LangChangeSuccess);
            return (UILanguage)input;
        }

        #endregion

        #region Account related

        /// <summary>
        /// Same retry loop as the other menus, for the range 1 to 5.
        /// </summary>
        private static int PromptGetAccountInfo()
        {
            Console.Write(Resources.account_info_items);
            int input;
            while (!int.TryParse(Console.ReadLine(), out input) || input < 1 || input > 5)
            {
                Console.WriteLine(Resources.InvalidInput);
                Console.Write(Resources.account_info_items);
            }
            return input;
        }

        /// <summary>
        /// Works like ChangeSettings on local copies. Option 4 copies them into s_tr and writes
        /// info.json; option 5 drops them on an exact "Y".
        /// </summary>
        private static void ChangeAccountInfo()
        {
            string url = s_tr.ServerURL;
            string name = s_tr.UserName;
            string password = s_tr.Password;
            do
            {
                switch (PromptGetAccountInfo())
                {
                    case 1:
                        {
                            url = PromptGetServerURL();
                            break;
                        }
                    case 2:
                        {
                            name = PromptGetUserName();
                            break;
                        }
                    case 3:
                        {
                            Console.WriteLine("\r\n" + Resources.NewPw);
                            password = Console.ReadLine();
                            Console.WriteLine(Resources.SavePasswordSuccess);
                            break;
                        }
                    case 4:
                        {
                            s_tr.ServerURL = url;
                            s_tr.UserName = name;
                            s_tr.Password = password;
                            File.WriteAllText(s_infoPath, JsonSerializer.Serialize(s_tr, s_jsonOptions));
                            Console.WriteLine(Resources.SaveSuccess);
                            return;
                        }
                    case 5:
                        {
                            Console.WriteLine(Resources.ConfirmDiscard);
                            if (Console.ReadLine() == "Y")
                            {
                                return;
                            }
                            break;
                        }
                }
            }
            while (true);
        }

        /// <summary>
        /// Repeats until the whole line passes ValidateServerURL, printing an example after each
        /// failure. On first run the current URL shown is empty.
        /// </summary>
        private static string PromptGetServerURL()
        {
            Console.WriteLine("\r\n" + Resources.CurrentURL + " " + s_tr.ServerURL);
            Console.WriteLine(Resources.NewURL);
            string url;
            while (!ValidateServerURL(url = Console.ReadLine()))
            {
                Console.WriteLine(Resources.ErrorFormat);
                Console.WriteLine(Resources.ExampleURL);
                Console.WriteLine("\r\n" + Resources.NewURL);
            }
            Console.WriteLine(Resources.SaveURLSuccess);
            return url;
        }

        /// <summary>
        /// Accepts 3 to 15 characters inclusive, with spaces counted. For example "ab" or a
        /// 16-character name repeats the prompt.
        /// </summary>
        private static string PromptGetUserName()
        {
            Console.WriteLine("\r\n" + Resources.CurrentName + " " + s_tr.UserName);
            Console.WriteLine(Resources.NewName);
            string name;
            while ((name = Console.ReadLine()).Length < 3 || name.Length > 15)
            {
                Console.WriteLine(Resources.ErrorFormat);
                Console.WriteLine("\r\n" + Resources.NewName);
            }
            Console.WriteLine(Resources.SaveNameSuccess);
            return name;
        }

        /// <summary>
        /// The pattern is anchored at both ends, so a trailing slash or path is refused. The host
        /// must be "ttq" or "ts" with one or two digits, then ".x" with 1, 2, 3, 5 or 10, then one
        /// of five region words and the fixed domain. For example "ts123" or ".x4" fails.
        /// </summary>
        private static bool ValidateServerURL(string url)
        {
            string urlPattern = @"^https://(ttq|ts(\d{1,2}))\.x(1|2|3|5|10)\.(" + @"international|america|arabics|asia|europe)\.travian\.com$";
            return Regex.Match(url, urlPattern).Success;
        }

        #endregion

        #region Report parsing and export methods

        /// <summary>
        /// Loads the server root, then posts the login form, keeping the connection alive
        /// throughout. The final report page request updates handler.Response, which the Process
        /// methods start from.
        /// </summary>
        private static void GoToReportPage(RequestHandler handler, string reportSubPage)
        {
            handler.GETRequest("", RequestHandler.RequestOptions.KEEP_ALIVE);
            handler.POSTRequest("/login.php", RequestUtility.GetLoginFormData(s_tr.UserName, s_tr.Password), RequestHandler.RequestOptions.KEEP_ALIVE);
            // A failed login leaves the handler on the login page. In that case the reason is
            // printed and the program ends after a key, before any report page is requested.
            if (handler.LastURL == s_tr.ServerURL + "/login.php")
            {
                Console.WriteLine(Resources.ErrorLogin);
                Console.WriteLine(Resources.LoginPageError + " " + RequestUtility.GetLoginError(handler.Response));
                Console.WriteLine(Resources.CurrentName + " " + s_tr.UserName);
                Console.WriteLine(Resources.CheckPw);
                Console.WriteLine(Resources.ContactDev);
                Console.WriteLine(Resources.ExitAnyKey);
                Console.ReadKey();
                Environment.Exit(-1);
            }
            else handler.GETRequest("/report/" + reportSubPage, RequestHandler.RequestOptions.KEEP_ALIVE);
        }

        /// <summary>
        /// Fills s_transferReports in three stages. It parses every list page in turn, fetches each
        /// report page either concurrently or one at a time depending on handler.IsSync, and parses
        /// the fetched pages into time, resources and both parties. A background watcher turns
        /// Escape into cancellation of handler.TokenSource, and HandleAbort then reports the abort
        /// or stops the watcher. Reports whose page was not fetched stay in the list without the
        /// parsed details.
        /// </summary>
        private static async Task ProcessTransferReports(RequestHandler handler)
        {
            var taskDict = new Dictionary<string, Task<string>>();
            var responses = new Dictionary<string, string>();

            // The first list page is already in handler.Response. Pages 2 to maxPage are fetched
            // in order, so a maxPage of 3 means two more requests.
            s_transferReports = ReportUtility.GetTransferReports(handler.Response);
            int maxPage = ReportUtility.GetMaxNumPage(handler.Response);
            if (maxPage > 1)
            {
                for (int i = 2; i <= maxPage; i++)
                {
                    handler.GETRequest(string.Format("/report/other?page={0}&opt={1}", i, s_transferOpt), RequestHandler.RequestOptions.KEEP_ALIVE);
                    s_transferReports.AddRange(ReportUtility.GetTransferReports(handler.Response));
                }
            }

            // Approx. time taken = Connect Timeout + Delay Upper Bound
            int count = s_transferReports.Count();
            // Estimate in seconds, printed before fetching. One at a time it is 2 seconds plus the
            // delay bound per report; otherwise 5 seconds plus the bound per batch of
            // MaximumConcurrentTasks. For 10 reports and a bound of 3, that gives (2+3)*10 = 50,
            // or (5+3)*ceil(10/4) = 24 with four concurrent tasks.
            decimal timeout = handler.IsSync ?
                (2M + s_setting.RandomDelayUpperBound) * count :
                (5M + s_setting.RandomDelayUpperBound) * Math.Ceiling((decimal)count / s_setting.MaximumConcurrentTasks);
            Console.WriteLine(string.Format(Resources.MaxRunningTime, s_transferReports.Count(), timeout));

            // Cancelling cancelTheCancel ends the watcher when fetching finishes without Escape.
            // Any key other than Escape prints the Cancel hint and the watcher keeps waiting.
            var cancelTheCancel = new CancellationTokenSource();
            var cancel = Task.Run(() =>
            {
                while (WaitForKey(cancelTheCancel.Token).Key != ConsoleKey.Escape)
                {
                    Console.WriteLine(Resources.Cancel);
                }
                handler.TokenSource.Cancel();
            }, cancelTheCancel.Token);

            // Starts with every report URL. The one-at-a-time loop removes each URL it tries,
            // whether the request succeeded or failed, so after Escape the list holds only the
            // untried ones.
            var aborted = new List<string>(s_transferReports.Select(r => r.URL));

            if (!handler.IsSync)
            {
                var main = Task.Run(() =>
                {
                    // Instantiate tasks
                    foreach (string url in s_transferReports.Select(r => r.URL))
                    {
                        // All fetch tasks are started before any is awaited, and each is given the
                        // delay bound.
                        Task<string> instance = ReportUtility.GetReportPagesAsync(handler, url, s_setting.RandomDelayUpperBound);
                        taskDict.Add(url, instance);
                    }
                    try
                    {
                        int numTasks = taskDict.Values.Count();
                        var sw = new Stopwatch();
                        sw.Start();
                        Task[] tasks = taskDict.Values.ToArray();
                        // WaitAll throws an AggregateException when any task faults or is
                        // cancelled. It is caught here, so main still completes and each inner
                        // message is printed. The count line appears only when no cancel was
                        // requested.
                        Task.WaitAll(tasks);
                        if (!handler.TokenSource.IsCancellationRequested)
                        {
                            Console.WriteLine(string.Format(Resources.CountResponse, numTasks, sw.ElapsedMilliseconds / 1000f));
                        }
                        sw.Stop();
                        sw.Reset();
                    }
                    catch (AggregateException all_e)
                    {
                        foreach (Exception innerEx in all_e.InnerExceptions)
                        {
                            Console.WriteLine(innerEx.Message);
                        }
                    }
                });
                // Returns when all downloads have finished or, after a cancel, stopped, so that
                // taskDict is read only once main no longer writes to it.
                await Task.WhenAny(main);

                HandleAbort(cancel, cancelTheCancel, aborted, "/report/other");

                // Only tasks that ran to completion with a non-empty result go into responses. The
                // others are named in a message, and their reports get no parsed details.
                foreach (KeyValuePair<string, Task<string>> task in taskDict)
                {
                    if (task.Value.Status != TaskStatus.RanToCompletion || !task.Value.IsCompleted)
                    {
                        Console.WriteLine(string.Format(Resources.ErrorTaskIncomplete, task.Key));
                        continue;
                    }
                    if (task.Value.IsFaulted)
                    {
                        Console.WriteLine(string.Format(Resources.ErrorTaskFaulted, task.Key));
                    }
                    string response = task.Value.Result;
                    if (string.IsNullOrEmpty(response))
                    {
                        Console.WriteLine(string.Format(Resources.ErrorTaskResponseNull, task.Key));
                        continue;
                    }
                    else
                    {
                        responses.Add(task.Key, response);
                    }
                }
            }
            else
            {
                // Runs the requests in sequence through the shared handler. Task.Run gets
                // handler.TokenSource.Token, so a cancel that comes before the task starts also
                // stops it.
                var sync = Task.Run(() =>
                {
                    // Starts at 1 so the progress message shows a one-based count. The final
                    // CountResponse line takes that one off to report the number fetched.
                    int done = 1;
                    int total = s_transferReports.Count();
                    var failed = new List<string>();
                    var sw = new Stopwatch();
                    sw.Start();
                    foreach (string url in s_transferReports.Select(r => r.URL))
                    {
                        // After Escape no further report is requested, and the task ends.
                        handler.TokenSource.Token.ThrowIfCancellationRequested();
                        try
                        {
                            // After a successful fetch the loop pauses a random time between 0 and
                            // the bound in seconds, e.g. up to 3000 ms for a bound of 3. A failed
                            // request moves straight to the next URL without this pause.
                            handler.GETRequest("/report/other" + url, RequestHandler.RequestOptions.KEEP_ALIVE);
                            responses.Add(url, handler.Response);
                            Console.WriteLine(Resources.CountFetched, done++, total);
                            Task.Delay((int)(new Random(done).NextDouble() * s_setting.RandomDelayUpperBound * 1000)).Wait();
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                            failed.Add(url);
                            continue;
                        }
                        finally
                        {
                            aborted.Remove(url);
                        }
                    }
                    sw.Stop();
                    Console.WriteLine(string.Format(Resources.CountResponse, done - 1, sw.ElapsedMilliseconds / 1000f));
                    // Failed URLs are printed as full addresses (server URL, report path and
                    // report URL) so they can be opened by hand.
                    if (failed.Count() > 0)
                    {
                        Console.WriteLine(string.Format(Resources.CountFailed, failed.Count(), total));
                        Console.WriteLine(Resources.BrowseManually);
                        foreach (string url in failed)
                        {
                            Console.WriteLine(Resources.URL + " " + s_tr.ServerURL + "/report/other" + url);
                        }
                        Console.WriteLine();
                    }
                }, handler.TokenSource.Token);
                // After a cancel, waits for the request under way to end before aborted and
                // responses are read.
                await Task.WhenAny(sync);

                HandleAbort(cancel, cancelTheCancel, aborted, "/report/other");
            }

            // For each fetched page, three setters fill sender and receiver with players, villages
            // and alliances. They are then stored, with the report time and resources, in the
            // report that has this URL.
            foreach (KeyValuePair<string, string> res in responses)
            {
                var from = new PlayerInfoArgs();
                var to = new PlayerInfoArgs();
                ReportUtility.SetReportPlayers(res, from, to);
                ReportUtility.SetReportVillages(res, from, to);
                ReportUtility.SetReportAlliances(res, from, to);
                // Every key in responses comes from s_transferReports, so Find is expected to
                // locate a report.
                TransferReport report = s_transferReports.Find(r => r.URL == res.Key);
                report.CreatedOn = ReportUtility.GetReportTime(res);
                report.ResourcesInvolved = ReportUtility.GetResourcesInvolved(res);
                report.Sender = from;
                report.Receiver = to;
            }
        }

        /// <summary>
        /// Follows the same flow as ProcessTransferReports for scouting reports: list pages, then
        /// report pages concurrently or one at a time, with the Escape watcher and HandleAbort. The
        /// parsing stage differs: it fills players, alliances, villages and troops on each report.
        /// </summary>
        private static async Task ProcessScoutReports(RequestHandler handler)
        {
            var taskDict = new Dictionary<string, Task<string>>();
            var responses = new Dictionary<string, string>();

            // The first page comes from GoToReportPage; later list pages are requested with
            // s_scoutOpt.
            s_troopReports = ReportUtility.GetScoutReports(handler.Response);
            int maxPage = ReportUtility.GetMaxNumPage(handler.Response);
            if (maxPage > 1)
            {
                for (int i = 2; i <= maxPage; i++)
                {
                    handler.GETRequest(string.Format("/report/scouting?page={0}&opt={1}", i, s_scoutOpt), RequestHandler.RequestOptions.KEEP_ALIVE);
                    s_troopReports.AddRange(ReportUtility.GetScoutReports(handler.Response));
                }
            }

            // Approx. time taken = Connect Timeout + Delay Upper Bound
            int count = s_troopReports.Count();
            decimal timeout = handler.IsSync ?
                (2M + s_setting.RandomDelayUpperBound) * count :
                (5M + s_setting.RandomDelayUpperBound) * Math.Ceiling((decimal)count / s_setting.MaximumConcurrentTasks);
            Console.WriteLine(string.Format(Resources.MaxRunningTime, s_troopReports.Count(), timeout));

            var cancelTheCancel = new CancellationTokenSource();
            var cancel = Task.Run(() =>
            {
                while (WaitForKey(cancelTheCancel.Token).Key != ConsoleKey.Escape)
                {
                    Console.WriteLine(Resources.Cancel);
                }
                handler.TokenSource.Cancel();
            }, cancelTheCancel.Token);

            var aborted = new List<string>(s_troopReports.Select(r => r.URL));

            if (!handler.IsSync)
            {
                var main = Task.Run(() =>
                {
                    // Instantiate tasks
                    foreach (string url in s_troopReports.Select(r => r.URL))
                    {
                        Task<string> instance = ReportUtility.GetScoutReportPagesAsync(handler, url, s_setting.RandomDelayUpperBound);
                        taskDict.Add(url, instance);
                    }
                    try
                    {
                        int numTasks = taskDict.Values.Count();
                        var sw = new Stopwatch();
                        sw.Start();
                        Task[] tasks = taskDict.Values.ToArray();
                        Task.WaitAll(tasks);
                        if (!handler.TokenSource.IsCancellationRequested)
                        {
                            Console.WriteLine(string.Format(Resources.CountResponse, numTasks, sw.ElapsedMilliseconds / 1000f));
                        }
                        sw.Stop();
                        sw.Reset();
                    }
                    catch (AggregateException all_e)
                    {
                        foreach (Exception innerEx in all_e.InnerExceptions)
                        {
                            Console.WriteLine(innerEx.Message);
                        }
                    }
                });
                await Task.WhenAny(main);

                HandleAbort(cancel, cancelTheCancel, aborted, "/report/scouting");

                foreach (KeyValuePair<string, Task<string>> task in taskDict)
                {
                    if (task.Value.Status != TaskStatus.RanToCompletion || !task.Value.IsCompleted)
                    {
                        Console.WriteLine(string.Format(Resources.ErrorTaskIncomplete, task.Key));
                        continue;
                    }
                    if (task.Value.IsFaulted)
                    {
                        Console.WriteLine(string.Format(Resources.ErrorTaskFaulted, task.Key));
                    }
                    string response = task.Value.Result;
                    if (string.IsNullOrEmpty(response))
                    {
                        Console.WriteLine(string.Format(Resources.ErrorTaskResponseNull, task.Key));
                        continue;
                    }
                    else
                    {
                        responses.Add(task.Key, response);
                    }
                }
            }
            else
            {
                var sync = Task.Run(() =>
                {
                    int done = 1;
                    int total = s_troopReports.Count();
                    var failed = new List<string>();
                    var sw = new Stopwatch();
                    sw.Start();
                    foreach (string url in s_troopReports.Select(r => r.URL))
                    {
                        // Escape stops the loop before its next request. The task then ends
                        // cancelled, which the WhenAny below does not rethrow.
                        handler.TokenSource.Token.ThrowIfCancellationRequested();
                        try
                        {
                            handler.GETRequest("/report/scouting" + url, RequestHandler.RequestOptions.KEEP_ALIVE);
                            responses.Add(url, handler.Response);
                            Console.WriteLine(Resources.CountFetched, done++, total);
                            Task.Delay((int)(new Random(done).NextDouble() * s_setting.RandomDelayUpperBound * 1000)).Wait();
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                            failed.Add(url);
                            continue;
                        }
                        finally
                        {
                            aborted.Remove(url);
                        }
                    }
                    sw.Stop();
                    Console.WriteLine(string.Format(Resources.CountResponse, done - 1, sw.ElapsedMilliseconds / 1000f));
                    // Unlike the transfer loop, this failure listing prints no BrowseManually line
                    // before the addresses.
                    if (failed.Count() > 0)
                    {
                        Console.WriteLine(string.Format(Resources.CountFailed, failed.Count(), total));
                        foreach (string url in failed)
                        {
                            Console.WriteLine(Resources.URL + " " + s_tr.ServerURL + "/report/scouting" + url);
                        }
                        Console.WriteLine();
                    }
                }, handler.TokenSource.Token);
                await Task.WhenAny(sync);

                HandleAbort(cancel, cancelTheCancel, aborted, "/report/scouting");
            }

            // Time and scouted resources are set first. In the nested calls SetPlayersInvolved
            // runs first, and each return value feeds the next: alliances, then villages, then
            // troops.
            foreach (KeyValuePair<string, string> res in responses)
            {
                TroopReport report = s_troopReports.Find(r => r.URL == res.Key);
                report.CreatedOn = ReportUtility.GetReportTime(res);
                report.ResourcesInvolved = ReportUtility.GetResourcesScouted(res);
                ReportUtility.SetTroopsInvolved(ReportUtility.SetAllVillagesInvolved(
                    ReportUtility.SetAlliancesInvolved(
                        ReportUtility.SetPlayersInvolved(report, res), res), res), res);
            }
        }

        /// <summary>
        /// Returns true once a file is picked and loaded, so that only loaded reports are exported.
        /// </summary>
        private static bool PromptGetJson(bool transfer)
        {
            // Allows one existing .json file. The dialog starts in the working directory rather
            // than the reports folder.
            var openFileDialog = new OpenFileDialog()
            {
                CheckFileExists = true,
                CheckPathExists = true,
                Filter = "json files (*.json)|*.json",
                InitialDirectory = s_projPath,
                Multiselect = false,
                RestoreDirectory=true,
                Title = "Open a report json file",
            };

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    // If reading or parsing throws, the field is not assigned, so the previous
                    // list stays and the catch returns false.
                    if (transfer)
                    {
                        s_transferReports = JsonSerializer.Deserialize<List<TransferReport>>(File.ReadAllText(openFileDialog.FileName), s_jsonOptions);
                        Console.WriteLine(string.Format(Resources.CountLoaded, s_transferReports.Count()));
                    }
                    else
                    {
                        s_troopReports = JsonSerializer.Deserialize<List<TroopReport>>(File.ReadAllText(openFileDialog.FileName), s_jsonOptions);
                        Console.WriteLine(string.Format(Resources.CountLoaded, s_troopReports.Count()));
                    }
                    // Matches the names Main writes: user name, a space, "transfer_reports" or
                    // "scout_reports", then the timestamp and ".json". The lazy group stops at the
                    // first such word, so "player1 scout_reports" plus a timestamp yields
                    // "player1". Either word is accepted whatever the flag says. A non-matching
                    // name only prints ErrorJsonTitle and keeps the loaded list.
                    var match = Regex.Match(openFileDialog.SafeFileName, @"^(.*?)\s(?:transfer|scout)_reports\s\d+-\d+-\d+\s\d+\.\d+\.\d+\.json$");
                    if (!match.Success)
                    {
                        Console.WriteLine(Resources.ErrorJsonTitle);
                    }
                    else
                    {
                        // Only a differing name is stored, so the next export is named after the
                        // file's owner. A name equal to the current user leaves s_tempName as it
                        // was.
                        if (s_tr.UserName != match.Groups[1].Value)
                        {
                            s_tempName = match.Groups[1].Value;
                        }
                    }
                }
                catch
                {
                    Console.WriteLine(Resources.ErrorLoadJson);
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the list chosen by the flag into the reports folder with a fresh timestamp. The
        /// name starts with s_tempName when set, else the logged-in user. Any exception ends the
        /// process through HandleError.
        /// </summary>
        private static void ExportToExcel(bool transfer)
        {
            try
            {
                // Checks for an installed Excel COM registration. Without it, export is skipped
                // with a message and the process does not end. Mono has no COM: its
                // CreateObject starts the Excel stand-in compiled into the program.
                if (Type.GetType("Mono.Runtime") == null && Type.GetTypeFromProgID("Excel.Application") == null)
                {
                    Console.WriteLine(Resources.ErrorExcelMissing);
                    return;
                }
                string username = string.IsNullOrEmpty(s_tempName) ? s_tr.UserName : s_tempName;
                if (transfer)
                {
                    ReportUtility.ExportToExcel(s_transferReports, s_filePath + username + " transfer" + s_baseFileName + ".xlsx");
                }
                else
                {
                    ReportUtility.ExportToExcel(s_troopReports, s_filePath + username + " scout" + s_baseFileName + ".xlsx");
                }
                // Cleared after a written export, so later downloads are named after the logged-in
                // user again. The early return for a missing registration leaves the name set.
                s_tempName = "";
            }
            catch (Exception e)
            {
                HandleError(Resources.ExportReportExcel, e);
                return;
            }
        }

        /// <summary>
        /// Decides by the watcher task, which completes once Escape has cancelled
        /// handler.TokenSource. In that case a warning and each URL still in the list are printed
        /// as full addresses. Otherwise the watcher is still polling, and cancelling
        /// cancelTheCancel makes WaitForKey throw and end it.
        /// </summary>
        private static void HandleAbort(Task cancel, CancellationTokenSource cancelTheCancel, List<string> abortedURL, string reportPage)
        {
            if (cancel.IsCompleted)
            {
                Console.WriteLine(Resources.WarnAborted);
                Console.WriteLine(Resources.NotFetched);
                foreach (string url in abortedURL)
                {
                    Console.WriteLine(Resources.URL + " " + s_tr.ServerURL + reportPage + url);
                }
                Console.WriteLine();
            }
            else
            {
                try
                {
                    cancelTheCancel.Cancel();
                }
                catch (TaskCanceledException)
                {
                }
            }
        }

        /// <summary>
        /// Waits for a key without blocking on the console, so that the Escape watcher ends once
        /// fetching is over and the menu gets the keys again.
        /// </summary>
        private static ConsoleKeyInfo WaitForKey(CancellationToken token)
        {
            // Polls every 100 ms. A cancelled token throws OperationCanceledException, which ends
            // the watcher task as cancelled because Task.Run was given the same token.
            while (!Console.KeyAvailable)
            {
                token.ThrowIfCancellationRequested();
                Thread.Sleep(100);
            }
            return Console.ReadKey();
        }

        /// <summary>
        /// Prints the failed operation, the message and the stack trace, waits for a key, then
        /// exits with code -1, so it never returns to its caller.
        /// </summary>
        private static void HandleError(string opDescription, Exception e)
        {
            Console.WriteLine(string.Format(Resources.ErrorOperation, opDescription));
            Console.WriteLine(e.Message);
            Console.WriteLine(e.StackTrace);
            Console.WriteLine(Resources.ExitAnyKey);
            Console.ReadKey();
            Environment.Exit(-1);
        }
        #endregion
        #endregion
    }
}
