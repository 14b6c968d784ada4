/*
 * Hosts an HTML front end in a WebView2 control and answers the JSON requests it posts. OnLoaded
 * starts WebView2 once and loads the embedded page. OnWebMessageReceived handles window-chrome
 * requests on the spot and sends every other request to a handler by its type. Workbook browsing
 * and worksheet loading run on the WPF thread, while requests that need the Revit document are
 * queued through the dispatcher. Every reply goes back through Respond or RespondError to
 * PostJson, tagged with the request's id. The handlers share the chosen workbook path, its info
 * and a worksheet cache, so a workbook must be browsed before worksheet, preview or create
 * requests can succeed.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using MIDP.SheetManager.Infrastructure;
using MIDP.SheetManager.Models;
using MIDP.SheetManager.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Autodesk.Revit.UI;

namespace MIDP.SheetManager.UI
{
    /// <summary>
    /// Thin WebView2-based WPF host. The user interface is defined in HTML/CSS/JS;
    /// this window hosts the front-end, shows a fallback panel when it cannot start,
    /// and bridges messages to the Revit API thread through the Revit task dispatcher.
    /// </summary>
    public partial class SheetManagerWindow : Window
    {
        // Win32 message and hit-test constants.
        private const int WmNcLButtonDown = 0xA1;
        private const int HtCaption = 0x2;
        /// <summary>
        /// Intercepted by WindowMessageHook so that a maximized window fills the monitor's work
        /// area instead of the whole screen.
        /// </summary>
        private const int WmGetMinMaxInfo = 0x0024;
        /// <summary>
        /// Makes MonitorFromWindow return the nearest monitor rather than none when the window lies
        /// outside every monitor.
        /// </summary>
        private const int MonitorDefaultToNearest = 0x00000002;

        /// <summary>
        /// Must equal the manifest name of the embedded HTML resource, or LoadHtml throws and the
        /// fallback panel is shown.
        /// </summary>
        private const string HtmlResourceName = "MIDP.SheetManager.SheetManager.html";

        /// <summary>
        /// Revit's main window handle; IntPtr.Zero means the window gets no owner.
        /// </summary>
        private readonly System.IntPtr _ownerHandle;
        private readonly RevitTaskDispatcher _dispatcher;
        /// <summary>
        /// Holds one parsed table per worksheet name, matched without regard to case, so "Sheet1"
        /// and "SHEET1" share one entry. It is cleared whenever a new workbook is loaded or the
        /// current one changes on disk.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, WorksheetTable> _worksheetCache =
            new System.Collections.Generic.Dictionary<string, WorksheetTable>(
                System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stays null until WebView2 has finished starting; while it is null, PostJson and
        /// SendWindowState drop their messages.
        /// </summary>
        private CoreWebView2? _core;
        private HwndSource? _hwndSource;
        /// <summary>
        /// Set together with _workbookPath in LoadWorkbook; GetWorksheet and
        /// RefreshWorkbookIfChanged throw while either is missing.
        /// </summary>
        private WorkbookInfo? _workbookInfo;
        private string? _workbookPath;
        /// <summary>
        /// Keeps InitializeWebViewAsync from running a second time if Loaded fires again.
        /// </summary>
        private bool _webViewInitialized;
        /// <summary>
        /// Set first in OnClosed. The WebView continuation, the message handler, queued Revit
        /// callbacks and PostJson all check it before touching the disposed control.
        /// </summary>
        private bool _isClosed;

        public SheetManagerWindow(System.IntPtr ownerHandle)
        {
            _ownerHandle = ownerHandle;

            this.InitializeComponent();
            var workArea = SystemParameters.WorkArea;
            // Caps the XAML size to leave a 48-unit margin inside the work area. For example, a
            // XAML height of 1200 on a work area 1040 high becomes 992, while a smaller height is
            // kept as it is.
            this.Width = System.Math.Min(this.Width, workArea.Width - 48);
            this.Height = System.Math.Min(this.Height, workArea.Height - 48);

            if (_ownerHandle != System.IntPtr.Zero)
            {
                var helper = new WindowInteropHelper(this);
                // An owned window stays above Revit and minimizes along with it.
                helper.Owner = _ownerHandle;
            }

            // Created on the UI thread here and disposed in OnClosed.
            _dispatcher = new RevitTaskDispatcher();
            this.Loaded += OnLoaded;
            this.Closed += OnClosed;
        }

        /// <summary>
        /// The native window handle exists only from this point, so the message hook cannot be
        /// attached in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);
            LoadWindowIcon();
            try
            {
                var handle = new WindowInteropHelper(this).Handle;
                _hwndSource = HwndSource.FromHwnd(handle);
                // If no source is found or the hook throws, the failure is only logged, and
                // maximizing then uses the default Windows bounds.
                if (_hwndSource is not null)
                {
                    _hwndSource.AddHook(WindowMessageHook);
                }
            }
            catch (System.Exception ex)
            {
                AppLogger.Warn("Could not attach the window bounds hook: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the icon from a Resources folder beside the add-in assembly. If the file is
        /// missing, the default icon stays and nothing is logged.
        /// </summary>
        private void LoadWindowIcon()
        {
            try
            {
                var path = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(
                        System.Reflection.Assembly.GetExecutingAssembly().Location)
                    ?? System.String.Empty,
                    "Resources",
                    "MIDP.SheetManager64.png");
                if (!System.IO.File.Exists(path))
                {
                    return;
                }

                var icon = new BitmapImage();
                icon.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open. Freeze
                // then makes the image immutable before it is assigned.
                icon.CacheOption = BitmapCacheOption.OnLoad;
                icon.UriSource = new System.Uri(path, System.UriKind.Absolute);
                icon.EndInit();
                icon.Freeze();
                Icon = icon;
            }
            catch (System.Exception ex)
            {
                AppLogger.Warn("Could not load the window icon: " + ex.Message);
            }
        }

        /// <summary>
        /// The handler is async void because it is an event handler; InitializeWebViewAsync catches
        /// its own exceptions, so none escape from here.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_webViewInitialized)
            {
                return;
            }
            _webViewInitialized = true;
            await InitializeWebViewAsync();
        }

        private async System.Threading.Tasks.Task InitializeWebViewAsync()
        {
            try
            {
                // Gives WebView2 an explicit per-user folder for its profile data. The folder is
                // created if it does not exist yet.
                var userDataFolder = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    "MIDP Sheet Manager",
                    "WebView2");
                System.IO.Directory.CreateDirectory(userDataFolder);

                var environment = await CoreWebView2Environment
                    .CreateAsync(null, userDataFolder, null);
                await WebView.EnsureCoreWebView2Async(environment);

                // The user may close the window during the awaits above, in which case no events
                // are wired and nothing is shown.
                if (_isClosed)
                {
                    return;
                }
                _core = WebView.CoreWebView2;
                ConfigureWebView();

                _core.WebMessageReceived += OnWebMessageReceived;
                _core.NewWindowRequested += OnNewWindowRequested;
                WebView.NavigationStarting += OnNavigationStarting;
                WebView.NavigationCompleted += OnNavigationCompleted;

                // The WebView is shown and the fallback hidden only once the control has started.
                // If LoadHtml then throws, ShowFallback reverses both.
                WebView.Visibility = Visibility.Visible;
                FallbackPanel.Visibility = Visibility.Collapsed;

                // OnNavigationStarting cancels any navigation whose URI is not empty and does not
                // start with about: or data:.
                WebView.NavigateToString(LoadHtml());
                AppLogger.Info("WebView2 initialised.");
            }
            catch (WebView2RuntimeNotFoundException ex)
            {
                if (!_isClosed)
                {
                    ShowFallback("The Microsoft Edge WebView2 Runtime is not installed. " +
                                 "Install the runtime, then reopen MIDP Sheet Manager.", ex);
                }
            }
            catch (System.Exception ex)
            {
                if (!_isClosed)
                {
                    ShowFallback("The embedded user interface could not start. " +
                                 "Check the log for details.", ex);
                }
            }
        }

        /// <summary>
        /// Turns off the browser's built-in menus, dev tools, dialogs and host objects, so the page
        /// can reach the host only through posted web messages.
        /// </summary>
        private void ConfigureWebView()
        {
            var settings = _core!.Settings;
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.AreDefaultScriptDialogsEnabled = false;
            settings.AreHostObjectsAllowed = false;
            settings.IsWebMessageEnabled = true;
            settings.AreBrowserAcceleratorKeysEnabled = true;
        }

        /// <summary>
        /// Reads the embedded page as UTF-8 text. A missing resource throws, which
        /// InitializeWebViewAsync turns into the generic fallback message.
        /// </summary>
        private string LoadHtml()
        {
            using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(HtmlResourceName);
            if (stream is null)
            {
                throw new System.InvalidOperationException(
                    "The embedded Sheet Manager HTML resource was not found.");
            }
            using var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8);
            return reader.ReadToEnd();
        }

        private void OnNavigationStarting(
            object sender,
            CoreWebView2NavigationStartingEventArgs e)
        {
            // Only the embedded HTML document is loaded into this WebView. Anything
            // else (for example a link triggered by a bug) is cancelled.
            if (string.IsNullOrEmpty(e.Uri)
                || e.Uri.StartsWith("about:", System.StringComparison.OrdinalIgnoreCase)
                || e.Uri.StartsWith("data:", System.StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            e.Cancel = true;
        }

        private void OnNavigationCompleted(
            object sender,
            CoreWebView2NavigationCompletedEventArgs e)
        {
            // Runs after every navigation, failed ones included, so the page learns whether the
            // window starts out maximized.
            SendWindowState();
            if (!e.IsSuccess)
            {
                AppLogger.Warn("WebView2 navigation failed: " + e.WebErrorStatus.ToString());
            }
        }

        private void OnNewWindowRequested(
            object sender,
            CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marking the request handled without supplying a new window suppresses every popup
            // window.
            e.Handled = true;
        }

        // ------------------------------------------------------------------ bridge

        private void OnWebMessageReceived(
            object sender,
            CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Messages that arrive after closing are ignored without a reply.
            if (_isClosed)
            {
                return;
            }

            BridgeRequest? request;
            try
            {
                // Unreadable messages are only logged, because without a parsed request there is
                // no request id to reply to.
                var json = ReadMessageJson(e);
                request = Json.Deserialize<BridgeRequest>(json);
            }
            catch (System.Exception ex)
            {
                AppLogger.Warn("Could not read a message from the user interface: " + ex.Message);
                return;
            }

            // A request without a type is dropped without a reply.
            if (request is null || string.IsNullOrWhiteSpace(request.Type))
            {
                return;
            }

            // Window-chrome requests are handled locally, never queued to Revit.
            switch (request.Type)
            {
                // These four types need no request id and send no response.
                case "windowDrag":
                    StartWindowDrag();
                    return;
                case "windowMinimize":
                    WindowState = WindowState.Minimized;
                    return;
                case "windowMaximize":
                    ToggleMaximize();
                    return;
                case "windowClose":
                    Close();
                    return;
            }

            // Responses are matched by RequestId on the page, so a request without one is logged
            // and dropped instead of answered.
            if (string.IsNullOrWhiteSpace(request.RequestId))
            {
                AppLogger.Warn("A UI request was received without a request id: " + request.Type);
                return;
            }

            switch (request.Type)
            {
                case "ready":
                    HandleReady(request);
                    break;
                case "browseWorkbook":
                    HandleBrowseWorkbook(request);
                    break;
                case "loadWorksheet":
                    HandleLoadWorksheet(request);
                    break;
                case "preview":
                    HandlePreview(request);
                    break;
                case "create":
                    HandleCreate(request);
                    break;
                default:
                    // Unknown types get an error response rather than being dropped, so the page's
                    // pending request still completes.
                    RespondError(request.RequestId, "Unknown action: " + request.Type);
                    break;
            }
        }

        private static string ReadMessageJson(
            CoreWebView2WebMessageReceivedEventArgs e)
        {
            return Json.UnwrapString(e.WebMessageAsJson);
        }

        /// <summary>
        /// Queued to Revit because the init payload is read from the active document; the window
        /// state follows the init response.
        /// </summary>
        private void HandleReady(BridgeRequest request)
        {
            RunInRevit(request, application =>
            {
                var payload = RevitSheetService.GetInitPayload(
                    GetActiveDocument(application));
                Respond(request.RequestId, payload);
                SendWindowState();
            });
        }

        /// <summary>
        /// Runs on the UI thread without queuing, because the dialog is modal to this window and
        /// reading the workbook does not use the Revit API.
        /// </summary>
        private void HandleBrowseWorkbook(BridgeRequest request)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select MIDP workbook",
                Filter = "Excel workbook (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|"
                         + "CSV file (*.csv)|*.csv|"
                         + "All files (*.*)|*.*",
                CheckFileExists = true,
                CheckPathExists = true,
                Multiselect = false,
                DefaultExt = ".xlsx"
            };

            // Opens the dialog in the folder of the previously loaded workbook, but only if that
            // folder still exists.
            if (!string.IsNullOrWhiteSpace(_workbookPath))
            {
                var directory = System.IO.Path.GetDirectoryName(_workbookPath);
                if (!string.IsNullOrWhiteSpace(directory)
                    && System.IO.Directory.Exists(directory))
                {
                    dialog.InitialDirectory = directory;
                }
            }

            var accepted = dialog.ShowDialog(this).GetValueOrDefault();
            if (!accepted)
            {
                // Cancelling the dialog is reported as a successful response with Cancelled set,
                // not as an error.
                Respond(request.RequestId, new BrowsePayload { Cancelled = true });
                return;
            }

            try
            {
                // The wait cursor is cleared in finally, whether LoadWorkbook succeeds or throws.
                Mouse.OverrideCursor = Cursors.Wait;
                var payload = LoadWorkbook(dialog.FileName);
                Respond(request.RequestId, payload);
            }
            catch (System.Exception ex)
            {
                AppLogger.Error("Could not open the workbook.", ex);
                RespondError(request.RequestId, ex.Message);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Opens a workbook and returns its first readable worksheet. The path, the info and an
        /// emptied cache are stored before any worksheet is read, because GetWorksheet reads those
        /// fields.
        /// </summary>
        private BrowsePayload LoadWorkbook(string path)
        {
            var info = WorkbookReader.ReadInfo(path);
            if (info.Sheets.Count == 0)
            {
                throw new WorkbookReadException("The workbook does not contain any worksheets.");
            }

            _workbookPath = path;
            _workbookInfo = info;
            _worksheetCache.Clear();

            // Orders the sheets visible first, then hidden, keeping workbook order within each
            // group. For example, sheets A (hidden), B and C are tried as B, C, A.
            var candidates = info.Sheets
                .Where(sheet => !sheet.Hidden)
                .Concat(info.Sheets.Where(sheet => sheet.Hidden))
                .ToList();
            var failures = new System.Collections.Generic.List<string>();

            // Returns on the first sheet that parses. The Worksheets list still names every sheet,
            // hidden ones included.
            foreach (var sheet in candidates)
            {
                try
                {
                    var table = GetWorksheet(sheet.Name);
                    return new BrowsePayload
                    {
                        FilePath = _workbookPath,
                        FileName = System.IO.Path.GetFileName(_workbookPath),
                        Worksheets = info.Sheets.Select(candidate => candidate.Name).ToList(),
                        ActiveWorksheet = table.SheetName,
                        WorksheetData = BuildWorksheetPayload(table)
                    };
                }
                catch (System.Exception ex)
                {
                    // Each failure is kept as "name: message"; if no sheet parses, they are joined
                    // with spaces into the final exception.
                    failures.Add(sheet.Name + ": " + ex.Message);
                }
            }

            throw new WorkbookReadException(
                "No readable worksheets were found. " + string.Join(" ", failures));
        }

        /// <summary>
        /// Runs on the UI thread. The workbook is refreshed before the lookup so that a file
        /// changed on disk is read again instead of being served from the cache.
        /// </summary>
        private void HandleLoadWorksheet(BridgeRequest request)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                RefreshWorkbookIfChanged();
                var sheetName = request.Worksheet;
                if (string.IsNullOrWhiteSpace(sheetName))
                {
                    throw new System.InvalidOperationException("Select a worksheet.");
                }

                var table = GetWorksheet(sheetName);
                var payload = BuildWorksheetPayload(table);
                Respond(request.RequestId, payload);
            }
            catch (System.Exception ex)
            {
                AppLogger.Error("Could not load the worksheet.", ex);
                RespondError(request.RequestId, ex.Message);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// The refresh and worksheet read happen inside the Revit callback, so their exceptions
        /// reach RunInRevit's catch and come back as error responses.
        /// </summary>
        private void HandlePreview(BridgeRequest request)
        {
            RunInRevit(request, application =>
            {
                RefreshWorkbookIfChanged();
                var table = GetWorksheet(request.Worksheet);
                var document = GetActiveDocument(application);
                var options = BuildOptions(request);
                var snapshot = RevitSheetService.GetSnapshot(document);
                var preview = MidpImportService.BuildPreview(table, options, snapshot);
                Respond(request.RequestId, BuildPreviewPayload(preview));
            });
        }

        private void HandleCreate(BridgeRequest request)
        {
            RunInRevit(request, application =>
            {
                // Any id of zero or below is rejected before the workbook or document is touched.
                if (request.TitleBlockId <= 0)
                {
                    throw new System.InvalidOperationException(
                        "Select a title block type before creating sheets.");
                }

                RefreshWorkbookIfChanged();
                var table = GetWorksheet(request.Worksheet);
                var document = GetActiveDocument(application);
                var options = BuildOptions(request);
                // CreateParameter travels both inside options and as a separate argument.
                var result = RevitSheetService.CreateSheets(
                    document, table, options, request.TitleBlockId, request.CreateParameter);
                Respond(request.RequestId, BuildCreatePayload(result));
            });
        }

        /// <summary>
        /// Has two failure paths. If enqueueing throws, the error response is sent at once; if the
        /// action throws later inside Revit, its error is sent from the callback. A callback that
        /// runs after closing does nothing and sends no reply. Replies from the callback may come
        /// from a thread other than the window's, and PostJson handles that.
        /// </summary>
        private void RunInRevit(BridgeRequest request, System.Action<UIApplication> action)
        {
            try
            {
                _dispatcher.Enqueue(application =>
                {
                    if (_isClosed)
                    {
                        return;
                    }
                    try
                    {
                        action(application);
                    }
                    catch (System.Exception ex)
                    {
                        AppLogger.Error("A Revit request failed: " + request.Type, ex);
                        RespondError(request.RequestId, ex.Message);
                    }
                });
            }
            catch (System.Exception ex)
            {
                AppLogger.Error("Could not queue a Revit request.", ex);
                RespondError(request.RequestId, ex.Message);
            }
        }

        // ------------------------------------------------------------- Revit work

        private static Autodesk.Revit.DB.Document GetActiveDocument(UIApplication? application)
        {
            // A null application, no active UI document, or a document-less UI document all throw.
            // Inside RunInRevit that becomes an error response asking for a project.
            var uiDocument = application?.ActiveUIDocument;
            if (uiDocument is null || uiDocument.Document is null)
            {
                throw new System.InvalidOperationException(
                    "Open a Revit project before using MIDP Sheet Manager.");
            }
            return uiDocument.Document;
        }

        /// <summary>
        /// Copies the column choices and flags from the request; no range or presence checks happen
        /// here.
        /// </summary>
        private static ImportOptions BuildOptions(BridgeRequest request)
        {
            return new ImportOptions
            {
                NumberColumn = request.NumberColumn,
                NameColumn = request.NameColumn,
                DisciplineColumn = request.DisciplineColumn,
                SkipExisting = request.SkipExisting,
                WriteParams = request.WriteParams,
                CreateParameter = request.CreateParameter
            };
        }

        /// <summary>
        /// Checks that a workbook is loaded and a name was given, then serves the cache. For
        /// example, the first request for "Sheet1" reads the file, and a later request for "sheet1"
        /// returns the same cached table.
        /// </summary>
        private WorksheetTable GetWorksheet(string? sheetName)
        {
            if (_workbookInfo is null || string.IsNullOrWhiteSpace(_workbookPath))
            {
                throw new WorkbookReadException("Select a MIDP workbook first.");
            }
            if (string.IsNullOrWhiteSpace(sheetName))
            {
                throw new WorkbookReadException("Select a worksheet.");
            }

            if (_worksheetCache.TryGetValue(sheetName, out var table))
            {
                return table;
            }

            table = WorkbookReader.ReadWorksheet(_workbookPath, sheetName);
            _worksheetCache[sheetName] = table;
            return table;
        }

        /// <summary>
        /// Compares the file's current UTC write time with the one recorded in the info. Any
        /// difference, earlier or later, rereads the info and empties the cache, and a file that
        /// has been deleted throws. Unlike LoadWorkbook, this reread does not check that any sheets
        /// remain.
        /// </summary>
        private void RefreshWorkbookIfChanged()
        {
            if (_workbookInfo is null || string.IsNullOrWhiteSpace(_workbookPath))
            {
                throw new WorkbookReadException("Select a MIDP workbook first.");
            }
            if (!System.IO.File.Exists(_workbookPath))
            {
                throw new WorkbookReadException("The workbook is no longer available: " + _workbookPath);
            }

            var lastWrite = System.IO.File.GetLastWriteTimeUtc(_workbookPath);
            if (lastWrite != _workbookInfo.LastWriteTimeUtc)
            {
                _workbookInfo = WorkbookReader.ReadInfo(_workbookPath);
                _worksheetCache.Clear();
                AppLogger.Info("The workbook changed on disk and was reloaded.");
            }
        }

        // ------------------------------------------------------------ Payload maps

        private static WorksheetPayload BuildWorksheetPayload(WorksheetTable table)
        {
            // The suggestions are read by position: 0 is the number column, 1 the name column and
            // 2 the discipline column, with -1 for any position that is missing. For example, [3,
            // 5] gives number 3, name 5 and discipline -1.
            var suggestions = WorkbookReader.SuggestAllColumns(table);
            return new WorksheetPayload
            {
                Worksheet = table.SheetName,
                Columns = table.Columns.Select(column => new ColumnDto
                {
                    Index = column.Index,
                    Letter = column.Letter,
                    Header = column.Header,
                    DisplayName = column.DisplayName,
                    Sample = column.Sample
                }).ToList(),
                SuggestedNumberColumn = suggestions.Count > 0 ? suggestions[0] : -1,
                SuggestedNameColumn = suggestions.Count > 1 ? suggestions[1] : -1,
                SuggestedDisciplineColumn = suggestions.Count > 2 ? suggestions[2] : -1,
                TotalRows = table.Rows.Count,
                HeaderRowNumber = table.HeaderRowNumber,
                Warnings = new System.Collections.Generic.List<string>(table.Warnings)
            };
        }

        /// <summary>
        /// Maps a preview into the DTO sent to the page; row actions become lowercase strings
        /// through PreviewActionToString.
        /// </summary>
        private static PreviewPayload BuildPreviewPayload(PreviewResult preview)
        {
            return new PreviewPayload
            {
                TotalRows = preview.TotalRows,
                ValidRows = preview.ValidRows,
                NewCount = preview.NewCount,
                ExistingCount = preview.ExistingCount,
                UpdateCount = preview.UpdateCount,
                DuplicateCount = preview.DuplicateCount,
                InvalidCount = preview.InvalidCount,
                SkippedCount = preview.SkippedCount,
                Rows = preview.Rows.Select(row => new PreviewRowDto
                {
                    RowNumber = row.RowNumber,
                    SheetNumber = row.SheetNumber,
                    SheetName = row.SheetName,
                    Discipline = row.Discipline,
                    Action = PreviewActionToString(row.Action),
                    Message = row.Message
                }).ToList(),
                Warnings = new System.Collections.Generic.List<string>(preview.Warnings),
                HasDisciplineParameter = preview.HasDisciplineParameter,
                DisciplineParameterStatus = ParameterService.GetStatusText(preview.DisciplineBinding)
            };
        }

        /// <summary>
        /// Maps a create result in the same shape as preview rows, so the page can show both with
        /// one row format.
        /// </summary>
        private static CreatePayload BuildCreatePayload(OperationResult result)
        {
            return new CreatePayload
            {
                CreatedCount = result.CreatedCount,
                UpdatedCount = result.UpdatedCount,
                SkippedCount = result.SkippedCount,
                FailedCount = result.FailedCount,
                ParameterCreated = result.ParameterCreated,
                DocumentSheetCount = result.DocumentSheetCount,
                Rows = result.Rows.Select(row => new PreviewRowDto
                {
                    RowNumber = row.RowNumber,
                    SheetNumber = row.SheetNumber,
                    SheetName = row.SheetName,
                    Discipline = row.Discipline,
                    Action = OperationActionToString(row.Action),
                    Message = row.Message
                }).ToList(),
                Warnings = new System.Collections.Generic.List<string>(result.Warnings),
                Message = result.Message
            };
        }

        /// <summary>
        /// Any value other than the four listed is sent as "invalid".
        /// </summary>
        private static string PreviewActionToString(PreviewAction action)
        {
            return action switch
            {
                PreviewAction.Create => "create",
                PreviewAction.Update => "update",
                PreviewAction.Exists => "exists",
                PreviewAction.Duplicate => "duplicate",
                _ => "invalid"
            };
        }

        /// <summary>
        /// Any value other than the three listed is sent as "failed".
        /// </summary>
        private static string OperationActionToString(OperationAction action)
        {
            return action switch
            {
                OperationAction.Created => "created",
                OperationAction.Updated => "updated",
                OperationAction.Skipped => "skipped",
                _ => "failed"
            };
        }

        // -------------------------------------------------------- Send to front end

        private void Respond<T>(string requestId, T payload)
        {
            // Success responses carry the caller's RequestId and Ok set to true; the page pairs
            // them with pending requests by that id.
            var response = new BridgeResponse<T>
            {
                RequestId = requestId,
                Ok = true,
                Payload = payload
            };
            PostJson(Json.Serialize(response));
        }

        private void RespondError(string requestId, string message)
        {
            var response = new BridgeResponse<object>
            {
                RequestId = requestId,
                Ok = false,
                Error = string.IsNullOrWhiteSpace(message) ? "Unknown error." : message
            };
            PostJson(Json.Serialize(response));
        }

        private void PostJson(string json)
        {
            // Drops the message after closing. Calls from other threads re-post themselves to the
            // UI dispatcher, where _isClosed is checked again before the WebView is used.
            if (_isClosed)
            {
                return;
            }
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new System.Action(() => PostJson(json)));
                return;
            }
            try
            {
                // If WebView2 has not started, _core is null and the message is silently
                // discarded.
                _core?.PostWebMessageAsJson(json);
            }
            catch (System.Exception ex)
            {
                AppLogger.Warn("Could not post a message to the user interface: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the state with no request id, so the page receives it as an unsolicited message;
        /// it is skipped before WebView2 starts.
        /// </summary>
        private void SendWindowState()
        {
            if (_core is null || _isClosed)
            {
                return;
            }
            var state = new WindowStateMessage { Maximized = WindowState == WindowState.Maximized };
            PostJson(Json.Serialize(state));
        }

        private void ToggleMaximize()
        {
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }

        private System.IntPtr WindowMessageHook(
            System.IntPtr hwnd,
            int message,
            System.IntPtr wParam,
            System.IntPtr lParam,
            ref bool handled)
        {
            // Only WM_GETMINMAXINFO is handled; every other message is passed on untouched.
            if (message != WmGetMinMaxInfo) return System.IntPtr.Zero;
            ApplyWorkAreaBounds(hwnd, lParam);
            handled = true;
            return System.IntPtr.Zero;
        }

        /// <summary>
        /// Rewrites the maximize limits in the native MINMAXINFO to the monitor's work area, with
        /// the position relative to the monitor's origin. For example, a 1920x1080 monitor at (0,0)
        /// with a 40-pixel taskbar at the bottom gives position (0,0) and size 1920x1040. The
        /// largest tracked size is set to the same value, so the window cannot be resized beyond
        /// the work area.
        /// </summary>
        private static void ApplyWorkAreaBounds(System.IntPtr hwnd, System.IntPtr lParam)
        {
            var info = (MINMAXINFO)Marshal.PtrToStructure(
                lParam,
                typeof(MINMAXINFO))!;
            var monitor = MonitorFromWindow(hwnd, MonitorDefaultToNearest);
            if (monitor != System.IntPtr.Zero)
            {
                var monitorInfo = new MONITORINFO();
                monitorInfo.cbSize = Marshal.SizeOf(
                    typeof(MONITORINFO));
                // If no monitor is found or its info cannot be read, the structure is written back
                // unchanged.
                if (GetMonitorInfo(monitor, ref monitorInfo))
                {
                    var work = monitorInfo.rcWork;
                    var screen = monitorInfo.rcMonitor;
                    info.ptMaxPosition.X = work.Left - screen.Left;
                    info.ptMaxPosition.Y = work.Top - screen.Top;
                    info.ptMaxSize.X = work.Right - work.Left;
                    info.ptMaxSize.Y = work.Bottom - work.Top;
                    info.ptMaxTrackSize.X = info.ptMaxSize.X;
                    info.ptMaxTrackSize.Y = info.ptMaxSize.Y;
                }
            }
            Marshal.StructureToPtr(info, lParam, true);
        }

        /// <summary>
        /// Releases the mouse capture, then sends a non-client left-button press on the caption, so
        /// Windows runs its own move loop as if the title bar had been pressed.
        /// </summary>
        private void StartWindowDrag()
        {
            try
            {
                var handle = new WindowInteropHelper(this).Handle;
                if (handle == System.IntPtr.Zero) return;
                ReleaseCapture();
                SendMessage(handle, WmNcLButtonDown, new System.IntPtr(HtCaption), System.IntPtr.Zero);
            }
            catch (System.Exception ex)
            {
                AppLogger.Warn("Could not start the window drag: " + ex.Message);
            }
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern System.IntPtr SendMessage(
            System.IntPtr hWnd,
            int msg,
            System.IntPtr wParam,
            System.IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern System.IntPtr MonitorFromWindow(
            System.IntPtr hwnd,
            int flags);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool GetMonitorInfo(
            System.IntPtr monitor,
            ref MONITORINFO monitorInfo);

        /// <summary>
        /// These sequential structs must match the Win32 layouts field for field, because
        /// ApplyWorkAreaBounds marshals them to and from native memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        [StructLayout(
            LayoutKind.Sequential,
            CharSet = CharSet.Auto)]
        private struct MONITORINFO
        {
            /// <summary>
            /// Must hold the structure's size before GetMonitorInfo is called, which
            /// ApplyWorkAreaBounds sets first.
            /// </summary>
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public int dwFlags;
        }

        /// <summary>
        /// Reports every minimize, maximize and restore to the page, including those caused by
        /// windowMaximize requests.
        /// </summary>
        protected override void OnStateChanged(System.EventArgs e)
        {
            base.OnStateChanged(e);
            SendWindowState();
        }

        // ----------------------------------------------------------- Disposal/error

        private void OnClosed(object sender, System.EventArgs e)
        {
            _isClosed = true;
            try
            {
                if (_hwndSource is not null)
                {
                    _hwndSource.RemoveHook(WindowMessageHook);
                    _hwndSource = null;
                }
            }
            catch
            {
                // The source is already detached.
            }
            try
            {
                if (_core is not null)
                {
                    _core.WebMessageReceived -= OnWebMessageReceived;
                    _core.NewWindowRequested -= OnNewWindowRequested;
                }

                // Disposing the control ends its browser processes with the window.
                WebView.Dispose();
            }
            catch
            {
                // WebView2 may already be disposed.
            }
            try
            {
                _dispatcher.Dispose();
            }
            catch (System.Exception ex)
            {
                AppLogger.Warn("Could not dispose the external event: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces the WebView with the fallback panel, shows the log file's path and logs the
        /// message together with the exception.
        /// </summary>
        private void ShowFallback(string message, System.Exception exception)
        {
            WebView.Visibility = Visibility.Collapsed;
            FallbackPanel.Visibility = Visibility.Visible;
            FallbackMessage.Text = message;
            FallbackLogPath.Text = "Log: " + AppLogger.LogFilePath;
            AppLogger.Error(message, exception);
        }

        /// <summary>
        /// Opens the WebView2 runtime download page through the shell, which uses the default
        /// browser; a failure is only logged.
        /// </summary>
        private void OnRuntimeButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "https://go.microsoft.com/fwlink/p/?LinkId=2124703")
                {
                    UseShellExecute = true
                });
            }
            catch (System.Exception ex)
            {
                AppLogger.Warn("Could not open the WebView2 download page: " + ex.Message);
            }
        }
    }
}
