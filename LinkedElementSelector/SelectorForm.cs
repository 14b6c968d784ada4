using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LinkedElementSelector
{
    /// <summary>
    /// The Element Selector window. Every Revit call goes through the bridge and its result comes
    /// back on this form's thread; failures are shown in the status line.
    /// </summary>
    internal sealed class SelectorForm : Form
    {
        private const string AllFamilies = "<All families>";

        private readonly RevitBridge _bridge;
        private readonly PluginSettings _settings;
        private readonly List<Preset> _presets;
        private List<EntryData> _entries = new List<EntryData>();
        private readonly List<ManualPickData> _manualPicks = new List<ManualPickData>();
        /// <summary>
        /// A filter to restore (a preset, the last filter or a pick) as the lists load; cleared
        /// once the entries are listed.
        /// </summary>
        private Preset? _pending;
        private bool _filling;

        internal readonly ComboBox Sources = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        internal readonly ComboBox Categories = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        internal readonly ComboBox Families = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        internal readonly CheckedListBox Types = new CheckedListBox { CheckOnClick = true };
        internal readonly ListView Matches = NewList("Family", "Type", "Level", "Mark");
        internal readonly Label MatchCount = new Label { AutoSize = true };
        internal readonly CheckBox AddMode = new CheckBox { Text = "Add to selection", AutoSize = true };
        internal readonly ComboBox PresetNames = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown };
        internal readonly CheckBox Remember = new CheckBox { Text = "Remember the last filter", AutoSize = true };
        internal readonly ListView ManualList = NewList("Source", "Category", "Family", "Type", "Level", "Mark");
        internal readonly TabControl Tabs = new TabControl { Dock = DockStyle.Fill };
        internal readonly Label Status = new Label { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(8, 4, 8, 4) };

        internal readonly Button RefreshButton = new Button { Text = "Refresh" };
        internal readonly Button PickButton = new Button { Text = "Pick" };
        internal readonly Button SelectButton = new Button { Text = "Select" };
        internal readonly Button ZoomButton = new Button { Text = "Zoom" };
        internal readonly Button BoxButton = new Button { Text = "Selection Box" };
        internal readonly Button SaveButton = new Button { Text = "Save" };
        internal readonly Button ApplyButton = new Button { Text = "Apply" };
        internal readonly Button DeleteButton = new Button { Text = "Delete" };
        internal readonly Button PickManualButton = new Button { Text = "Pick elements" };
        internal readonly Button RemoveButton = new Button { Text = "Remove" };
        internal readonly Button ClearButton = new Button { Text = "Clear" };
        internal readonly Button SelectManualButton = new Button { Text = "Select" };
        internal readonly Button ZoomManualButton = new Button { Text = "Zoom" };
        internal readonly Button BoxManualButton = new Button { Text = "Selection Box" };

        public SelectorForm(RevitBridge bridge)
        {
            _bridge = bridge;
            _settings = PresetStore.LoadSettings();
            _presets = PresetStore.LoadPresets();
            BuildUi();

            AddMode.Checked = _settings.AddMode;
            Remember.Checked = _settings.Remember;
            FillPresetNames();
            if (_settings.Remember) _pending = _settings.Last;

            Sources.SelectedIndexChanged += delegate { if (!_filling) LoadCategories(); };
            Categories.SelectedIndexChanged += delegate { if (!_filling) LoadEntries(); };
            Families.SelectedIndexChanged += delegate { if (!_filling) { FillTypes(null); ShowMatches(); } };
            Types.ItemCheck += delegate { if (!_filling) BeginInvoke(new Action(ShowMatches)); };
            RefreshButton.Click += delegate { LoadSources(); };
            PickButton.Click += delegate { PickFilter(); };
            // What a button acts on is read when it is clicked, not when Revit runs the request.
            SelectButton.Click += delegate { LinkData? source = CurrentSource; IList<ElementId> ids = MatchIds(); bool add = AddMode.Checked; Post(app => RevitOps.Select(app, source, ids, add), ShowResult); };
            ZoomButton.Click += delegate { LinkData? source = CurrentSource; IList<ElementId> ids = MatchIds(); Post(app => RevitOps.Zoom(app, source, ids), ShowBox); };
            BoxButton.Click += delegate { LinkData? source = CurrentSource; IList<ElementId> ids = MatchIds(); Post(app => RevitOps.CreateSelectionBox(app, source, ids), ShowBox); };
            SaveButton.Click += delegate { SavePreset(); };
            ApplyButton.Click += delegate { ApplyPreset(); };
            DeleteButton.Click += delegate { DeletePreset(); };
            PickManualButton.Click += delegate { Post(RevitOps.PickManualElements, AddManualPicks); };
            RemoveButton.Click += delegate { RemoveManualPicks(); };
            ClearButton.Click += delegate { _manualPicks.Clear(); FillManualList(); };
            SelectManualButton.Click += delegate { List<ManualPickData> picks = _manualPicks.ToList(); bool add = AddMode.Checked; Post(app => RevitOps.SelectManual(app, picks, add), ShowResult); };
            ZoomManualButton.Click += delegate { List<ManualPickData> picks = _manualPicks.ToList(); Post(app => RevitOps.ZoomManual(app, picks), ShowBox); };
            BoxManualButton.Click += delegate { List<ManualPickData> picks = _manualPicks.ToList(); Post(app => RevitOps.CreateSelectionBoxManual(app, picks), ShowBox); };
            FormClosing += delegate { SaveSettings(); };
            FormClosed += delegate { _bridge.Dispose(); };

            LoadSources();
        }

        internal LinkData? CurrentSource { get { return Sources.SelectedItem as LinkData; } }

        /// <summary>
        /// The listed elements that match the family and the checked types.
        /// </summary>
        internal List<EntryData> CurrentMatches
        {
            get
            {
                string? family = Families.SelectedItem as string;
                HashSet<string> types = new HashSet<string>(Types.CheckedItems.Cast<string>(), StringComparer.Ordinal);
                return _entries.Where(e => (family == null || family == AllFamilies || e.Family == family) && types.Contains(e.TypeName)).ToList();
            }
        }

        internal IList<ManualPickData> ManualPicks { get { return _manualPicks; } }

        public void BringToFrontFromRibbon()
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show();
            BringToFront();
            Activate();
        }

        private void BuildUi()
        {
            SuspendLayout();
            Text = "Element Selector";
            Icon = ResourceImages.LoadIcon() ?? Icon;
            ClientSize = new Size(860, 700);
            MinimumSize = new Size(720, 600);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9f);

            Panel header = new Panel { Dock = DockStyle.Top, Height = 56 };
            Place(header, new PictureBox { Image = ResourceImages.LoadLogo(), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(40, 40) }, 12, 8);
            Place(header, new Label { Text = "Element Selector", AutoSize = true, Font = new Font("Segoe UI Semibold", 14f) }, 60, 14);

            Panel filterTop = new Panel { Dock = DockStyle.Top, Height = 262 };
            Place(filterTop, new Label { Text = "Source", AutoSize = true }, 12, 16);
            Place(filterTop, Sources, 90, 12, 300);
            Place(filterTop, RefreshButton, 400, 11, 80);
            Place(filterTop, PickButton, 490, 11, 80);
            Place(filterTop, new Label { Text = "Category", AutoSize = true }, 12, 48);
            Place(filterTop, Categories, 90, 44, 300);
            Place(filterTop, new Label { Text = "Family", AutoSize = true }, 12, 80);
            Place(filterTop, Families, 90, 76, 300);
            Place(filterTop, new Label { Text = "Types", AutoSize = true }, 12, 112);
            Place(filterTop, Types, 90, 108, 300).Height = 120;
            Place(filterTop, new Label { Text = "Preset", AutoSize = true }, 410, 48);
            Place(filterTop, PresetNames, 470, 44, 180);
            Place(filterTop, SaveButton, 470, 76, 60);
            Place(filterTop, ApplyButton, 535, 76, 60);
            Place(filterTop, DeleteButton, 600, 76, 60);
            Place(filterTop, Remember, 470, 112);
            Place(filterTop, MatchCount, 12, 240);

            TabPage filter = new TabPage("Filter");
            Matches.Dock = DockStyle.Fill;
            filter.Controls.Add(Matches);
            filter.Controls.Add(filterTop);
            filter.Controls.Add(ButtonRow(AddMode, SelectButton, ZoomButton, BoxButton));

            Panel manualTop = new Panel { Dock = DockStyle.Top, Height = 44 };
            Place(manualTop, PickManualButton, 12, 10, 110);
            Place(manualTop, RemoveButton, 130, 10, 80);
            Place(manualTop, ClearButton, 215, 10, 80);

            TabPage manual = new TabPage("Manual picks");
            ManualList.Dock = DockStyle.Fill;
            manual.Controls.Add(ManualList);
            manual.Controls.Add(manualTop);
            manual.Controls.Add(ButtonRow(null, SelectManualButton, ZoomManualButton, BoxManualButton));

            Tabs.TabPages.Add(filter);
            Tabs.TabPages.Add(manual);
            Controls.Add(Tabs);
            Controls.Add(header);
            Controls.Add(Status);
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// A row at the bottom of a tab: an optional check box on the left, the buttons on the right.
        /// </summary>
        private static Panel ButtonRow(CheckBox? option, params Button[] buttons)
        {
            Panel row = new Panel { Dock = DockStyle.Bottom, Height = 44 };
            FlowLayoutPanel right = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 300, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 8, 8, 0) };
            foreach (Button button in Enumerable.Reverse(buttons))
            {
                button.Width = 90;
                right.Controls.Add(button);
            }
            row.Controls.Add(right);
            if (option != null) Place(row, option, 12, 14);
            return row;
        }

        private static Control Place(Control parent, Control control, int left, int top, int width = 0)
        {
            control.Location = new Point(left, top);
            if (width > 0) control.Width = width;
            parent.Controls.Add(control);
            return control;
        }

        private static ListView NewList(params string[] columns)
        {
            ListView list = new ListView { View = System.Windows.Forms.View.Details, FullRowSelect = true, HideSelection = false };
            foreach (string column in columns) list.Columns.Add(column, 130);
            return list;
        }

        /// <summary>
        /// Runs work on Revit's thread; done, or the status line on failure, runs on this form's
        /// thread.
        /// </summary>
        private void Post<T>(Func<UIApplication, T> work, Action<T> done)
        {
            _bridge.Post(work, result => OnFormThread(() => done(result)), error => OnFormThread(() => SetStatus(error.Message, true)));
        }

        private void OnFormThread(Action action)
        {
            if (IsDisposed) return;
            if (InvokeRequired) BeginInvoke(action);
            else action();
        }

        private void SetStatus(string text, bool error)
        {
            Status.Text = text;
            Status.ForeColor = error ? Color.FromArgb(176, 40, 24) : SystemColors.ControlText;
        }

        private void LoadSources()
        {
            string? previous = CurrentSource?.Name;
            Post(RevitOps.GetLinks, links =>
            {
                Fill(Sources, links, link => link.Name == (_pending?.Link ?? previous));
                LoadCategories();
            });
        }

        private void LoadCategories()
        {
            LinkData? source = CurrentSource;
            if (source == null) return;
            string? previous = (Categories.SelectedItem as CategoryData)?.Name;
            Post(app => RevitOps.GetCategories(app, source), categories =>
            {
                Fill(Categories, categories, category => category.Name == (_pending?.Category ?? previous));
                LoadEntries();
            });
        }

        private void LoadEntries()
        {
            LinkData? source = CurrentSource;
            CategoryData? category = Categories.SelectedItem as CategoryData;
            if (source == null || category == null)
            {
                _entries = new List<EntryData>();
                _pending = null;
                FillFamilies(null);
                return;
            }
            Post(app => RevitOps.GetEntries(app, source, category.Id), entries =>
            {
                _entries = entries;
                Preset? pending = _pending;
                _pending = null;
                FillFamilies(pending);
            });
        }

        private void FillFamilies(Preset? pending)
        {
            string? previous = Families.SelectedItem as string;
            List<string> families = new List<string> { AllFamilies };
            families.AddRange(_entries.Select(e => e.Family).Distinct().OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
            string wanted = pending != null ? pending.Family ?? AllFamilies : previous ?? AllFamilies;
            Fill(Families, families, family => family == wanted);
            FillTypes(pending);
            ShowMatches();
        }

        /// <summary>
        /// Lists the types of the chosen family, all checked unless a filter to restore names them.
        /// </summary>
        private void FillTypes(Preset? pending)
        {
            string? family = Families.SelectedItem as string;
            _filling = true;
            Types.Items.Clear();
            foreach (string type in _entries.Where(e => family == AllFamilies || e.Family == family).Select(e => e.TypeName).Distinct().OrderBy(t => t, StringComparer.OrdinalIgnoreCase))
            {
                Types.Items.Add(type, pending == null || pending.Types.Count == 0 || pending.Types.Contains(type));
            }
            _filling = false;
        }

        private void ShowMatches()
        {
            List<EntryData> matches = CurrentMatches;
            Matches.BeginUpdate();
            Matches.Items.Clear();
            foreach (EntryData entry in matches) Matches.Items.Add(new ListViewItem(new[] { entry.Family, entry.TypeName, entry.Level, entry.Mark }));
            Matches.EndUpdate();
            MatchCount.Text = matches.Count + " of " + _entries.Count + " element(s) match";
        }

        /// <summary>
        /// Chooses the wanted item, else the first.
        /// </summary>
        private void Fill<T>(ComboBox combo, IList<T> items, Func<T, bool> wanted)
        {
            _filling = true;
            combo.Items.Clear();
            foreach (T item in items) combo.Items.Add(item!);
            combo.SelectedIndex = Math.Max(items.ToList().FindIndex(item => wanted(item)), items.Count > 0 ? 0 : -1);
            _filling = false;
        }

        private IList<ElementId> MatchIds()
        {
            return CurrentMatches.Select(e => e.Id).ToList();
        }

        /// <summary>
        /// Takes source, category, family and type from the clicked element; Esc leaves the filter
        /// as it was.
        /// </summary>
        private void PickFilter()
        {
            LinkData? source = CurrentSource;
            if (source == null) return;
            Post(app => RevitOps.Pick(app, source), pick =>
            {
                if (pick == null)
                {
                    SetStatus("Pick cancelled; the filter is unchanged.", false);
                    return;
                }
                LinkData? link = Sources.Items.Cast<LinkData>().FirstOrDefault(s => pick.LinkId == ElementId.InvalidElementId ? s.IsCurrentFile : s.Id == pick.LinkId);
                _pending = new Preset { Link = link?.Name, Category = pick.Category, Family = pick.Family, Types = new List<string> { pick.TypeName } };
                SetStatus("Filter set from the picked element: " + pick.Category + ", " + pick.Family + ", " + pick.TypeName + ".", false);
                LoadSources();
            });
        }

        private void ShowResult(SelectResult result)
        {
            SetStatus(result.ToString(), result.Found == 0);
        }

        /// <summary>
        /// A new Selection Box view only opens once this call returns, so it is framed in a second
        /// call.
        /// </summary>
        private void ShowBox(BoxResult result)
        {
            SetStatus(result.Message, !result.Ok);
            if (result.Ok && result.ViewId != null)
            {
                ElementId viewId = result.ViewId;
                Post(app => RevitOps.FrameSelectionBox(app, viewId), framed => { });
            }
        }

        private void AddManualPicks(List<ManualPickData> picks)
        {
            int added = 0;
            foreach (ManualPickData pick in picks)
            {
                if (_manualPicks.Any(p => p.Key == pick.Key)) continue;
                _manualPicks.Add(pick);
                added++;
            }
            FillManualList();
            SetStatus(picks.Count == 0 ? "No elements were picked." : "Added " + added + " picked element(s); " + _manualPicks.Count + " in the list.", false);
        }

        private void RemoveManualPicks()
        {
            foreach (int index in ManualList.SelectedIndices.Cast<int>().OrderByDescending(i => i)) _manualPicks.RemoveAt(index);
            FillManualList();
        }

        private void FillManualList()
        {
            ManualList.Items.Clear();
            foreach (ManualPickData pick in _manualPicks)
            {
                ManualList.Items.Add(new ListViewItem(new[] { pick.SourceName, pick.Category, pick.Family, pick.TypeName, pick.Level, pick.Mark }));
            }
        }

        private Preset CurrentFilter(string name)
        {
            string? family = Families.SelectedItem as string;
            return new Preset
            {
                Name = name,
                Link = CurrentSource?.Name,
                Category = (Categories.SelectedItem as CategoryData)?.Name,
                Family = family == AllFamilies ? null : family,
                Types = Types.CheckedItems.Cast<string>().ToList(),
            };
        }

        private void FillPresetNames()
        {
            PresetNames.Items.Clear();
            foreach (Preset preset in _presets) PresetNames.Items.Add(preset);
        }

        private Preset? FindPreset()
        {
            string name = PresetNames.Text.Trim();
            return _presets.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A preset of the same name is replaced.
        /// </summary>
        private void SavePreset()
        {
            string name = PresetNames.Text.Trim();
            if (name.Length == 0)
            {
                SetStatus("Type a name for the preset.", true);
                return;
            }
            _presets.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            _presets.Add(CurrentFilter(name));
            bool saved = PresetStore.SavePresets(_presets);
            FillPresetNames();
            PresetNames.Text = name;
            SetStatus("Preset \"" + name + (saved ? "\" saved." : "\" could not be saved."), !saved);
        }

        private void ApplyPreset()
        {
            Preset? preset = FindPreset();
            if (preset == null)
            {
                SetStatus("Choose a saved preset.", true);
                return;
            }
            _pending = preset;
            SetStatus("Preset \"" + preset.Name + "\" applied.", false);
            LoadSources();
        }

        private void DeletePreset()
        {
            Preset? preset = FindPreset();
            if (preset == null)
            {
                SetStatus("Choose a saved preset.", true);
                return;
            }
            _presets.Remove(preset);
            bool saved = PresetStore.SavePresets(_presets);
            FillPresetNames();
            PresetNames.Text = "";
            SetStatus("Preset \"" + preset.Name + (saved ? "\" deleted." : "\" could not be deleted from the file."), !saved);
        }

        private void SaveSettings()
        {
            _settings.AddMode = AddMode.Checked;
            _settings.Remember = Remember.Checked;
            _settings.Last = Remember.Checked ? CurrentFilter("Last") : null;
            PresetStore.SaveSettings(_settings);
        }
    }
}
