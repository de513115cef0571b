/*
 * Shows a two-tab window, one tab for the general settings and one for the owner list, where each
 * control writes its value as soon as it changes. General controls pass a small setter to Change,
 * which hands it to SettingsService.Update on the shared AppSettings and shows a warning when
 * saving hits a file error. Owner edits go through EditOwners, which runs the repository call,
 * refills the list from the database and reselects the owner whose id the call returned. After the
 * dialog closes, the caller can read OwnersChanged to learn whether any owner edit went through.
 */
using Microsoft.Data.Sqlite;
using WarehouseInventory.Core.Data;
using WarehouseInventory.Core.Models;
using WarehouseInventory.Core.Services;

namespace WarehouseInventory.App;

/// <summary>
/// The settings a person sets, and the owners. Every change is written as it is made, so there
/// is nothing to lose by closing; the window behind shows what it can at once.
/// </summary>
public sealed class SettingsDialog : Form
{
    private readonly SqlitePartRepository _repository;
    private readonly AppSettings _settings;
    /// <summary>
    /// Holds one button for each status colour plus the reset button. ShowColors walks it and
    /// recolours only the controls tagged with a StockStatus.
    /// </summary>
    private readonly FlowLayoutPanel _colors = new() { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };

    private readonly ListBox _owners = new();
    private readonly TextBox _code = new();
    private readonly TextBox _name = new();
    /// <summary>
    /// The item order Stock, Tools is cast straight to and from OwnerKind, so it has to follow that
    /// enum's order.
    /// </summary>
    private readonly ComboBox _kind = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Rename and Hide are fields because ShowOwner enables them and changes the Hide caption
    /// whenever the selection moves.
    /// </summary>
    private readonly Button _rename = new() { AutoSize = true, Text = "Rename" };
    private readonly Button _hide = new() { AutoSize = true, Text = "Hide" };

    public SettingsDialog(SqlitePartRepository repository, AppSettings settings)
    {
        _repository = repository;
        _settings = settings;

        Text = "Settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        AppIcon.Apply(this);
        MinimizeBox = false;
        MaximizeBox = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AutoScaleMode = AutoScaleMode.Font;
        Padding = new Padding(12);

        var tabs = new TabControl { Dock = DockStyle.Fill, Size = new Size(UiTheme.Scaled(640), UiTheme.Scaled(560)) };
        tabs.TabPages.Add(Page("General", BuildGeneral()));
        tabs.TabPages.Add(Page("Owners", BuildOwners()));

        var close = new Button
        {
            Text = "Close",
            DialogResult = DialogResult.OK,
            AutoSize = true,
            MinimumSize = new Size(UiTheme.Scaled(110), UiTheme.InputHeight),
        };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1 };
        layout.Controls.Add(tabs);
        layout.Controls.Add(close);
        Controls.Add(layout);
        // Enter and Esc both land on Close, which returns OK. Each change is already saved, so
        // neither key has anything to confirm or undo.
        AcceptButton = close;
        CancelButton = close;
    }

    /// <summary>True when an owner was added, renamed, hidden or shown.</summary>
    public bool OwnersChanged { get; private set; }

    private static TabPage Page(string title, Control content)
    {
        // AutoScroll lets a tab scroll when its content is taller than the fixed tab area.
        var page = new TabPage(title) { Padding = new Padding(8), AutoScroll = true };
        page.Controls.Add(content);
        return page;
    }

    // ---------------------------------------------------------------- general

    private Control BuildGeneral()
    {
        // Two columns: Row adds a caption and then a field, so each call fills one row. Checkboxes
        // and hints get an empty caption so they stay in the right-hand column.
        var stack = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };

        var scale = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = UiTheme.Scaled(140) };
        scale.Items.AddRange(["Normal", "Large", "Extra large"]);
        // The index is set before the handler below is attached, so showing the stored value does
        // not write it back. The items must follow UiScale's order, because the index and the enum
        // are cast into each other.
        scale.SelectedIndex = (int)_settings.Scale;
        scale.SelectedIndexChanged += (_, _) => Change(s => s.Scale = (UiScale)scale.SelectedIndex);
        Row(stack, "Text size", scale);
        Row(stack, "", new Label { Text = "Takes effect the next time Tally starts.", AutoSize = true, ForeColor = Color.DimGray });

        Check(stack, "Ask before closing", _settings.ConfirmOnExit, (s, on) => s.ConfirmOnExit = on);
        Check(stack, "Check for updates when Tally starts", _settings.CheckForUpdatesOnStartup, (s, on) => s.CheckForUpdatesOnStartup = on);

        var feed = new TextBox { Width = UiTheme.Scaled(300), Text = _settings.UpdateFeedUrl ?? "" };
        feed.TextChanged += (_, _) =>
        {
            // The trimmed text is compared with the stored value, with null counting as blank. For
            // example, stored null against typed "  " trims to "" and matches, so nothing is
            // written; a blank entry is saved as null.
            var value = feed.Text.Trim();
            if (value != (_settings.UpdateFeedUrl ?? "")) Change(s => s.UpdateFeedUrl = value.Length == 0 ? null : value);
        };
        Row(stack, "Update feed address", feed);
        Row(stack, "", new Label { Text = "Blank for the published feed.", AutoSize = true, ForeColor = Color.DimGray });

        Check(stack, "Require a reason on count changes", _settings.RequireNoteOnCountChange, (s, on) => s.RequireNoteOnCountChange = on);
        Check(stack, "Colour rows by status", _settings.ColorRowsByStatus, (s, on) => s.ColorRowsByStatus = on);

        AddColorButtons();
        var reset = new Button { Text = "Reset colours", AutoSize = true };
        // Resetting changes the palette only, so ShowColors runs afterwards to repaint the buttons
        // from the defaults.
        reset.Click += (_, _) => { Change(s => s.StatusColors.ResetToDefaults()); ShowColors(); };
        _colors.Controls.Add(reset);
        Row(stack, "Status colours", _colors);

        Number(stack, "A large change is at least (units, 0 = off)", _settings.LargeChangeUnits, 100000, (s, n) => s.LargeChangeUnits = n);
        Number(stack, "or at least (% of the count, 0 = off)", _settings.LargeChangePercent, 1000, (s, n) => s.LargeChangePercent = n);
        Number(stack, "Back up every (minutes, 0 = off)", _settings.BackupEveryMinutes, 1440, (s, n) => s.BackupEveryMinutes = n);
        Number(stack, "Backups to keep", _settings.KeepBackups, 1000, (s, n) => s.KeepBackups = n);
        return stack;
    }

    // One button a status, showing its colour; a click picks another.
    private void AddColorButtons()
    {
        // Each entry pairs a caption, the status that becomes the button's Tag, and a setter for
        // the matching palette property.
        var entries = new (string Name, StockStatus Status, Action<StatusPalette, string> Set)[]
        {
            ("Out of stock", StockStatus.OutOfStock, (p, hex) => p.OutOfStock = hex),
            ("Below min", StockStatus.Below, (p, hex) => p.BelowMinimum = hex),
            ("At min", StockStatus.AtMinimum, (p, hex) => p.AtMinimum = hex),
            ("Over max", StockStatus.OverMaximum, (p, hex) => p.OverMaximum = hex),
        };
        foreach (var (name, status, set) in entries)
        {
            var button = new Button { Text = name, Tag = status, AutoSize = true, FlatStyle = FlatStyle.Flat };
            button.Click += (_, _) =>
            {
                // The picker opens on the button's current colour. Cancelling returns before
                // anything is written.
                using var pick = new ColorDialog { Color = button.BackColor, FullOpen = true };
                if (pick.ShowDialog(this) != DialogResult.OK) return;
                // Only red, green and blue are passed to ToHex, so the alpha of the picked colour
                // is not kept.
                Change(s => set(s.StatusColors, StatusPalette.ToHex(pick.Color.R, pick.Color.G, pick.Color.B)));
                ShowColors();
            };
            _colors.Controls.Add(button);
        }
        ShowColors();
    }

    private void ShowColors()
    {
        // Colours are read back from _settings, not from the picker, so the buttons show what the
        // settings hold. The reset button has no Tag and keeps its own look.
        foreach (Control control in _colors.Controls)
            if (control.Tag is StockStatus status) control.BackColor = ColorTranslator.FromHtml(_settings.StatusColors.For(status));
    }

    private void Check(TableLayoutPanel stack, string text, bool value, Action<AppSettings, bool> set)
    {
        var box = new CheckBox { Text = text, AutoSize = true, Checked = value };
        // Checked is set in the initializer before this handler is attached, so building the page
        // saves nothing; every later toggle saves at once.
        box.CheckedChanged += (_, _) => Change(s => set(s, box.Checked));
        Row(stack, "", box);
    }

    private void Number(TableLayoutPanel stack, string text, int value, int maximum, Action<AppSettings, int> set)
    {
        // NumericUpDown throws if Value falls outside Minimum to Maximum, so the stored value is
        // clamped first. A stored 2000 backup minutes against a maximum of 1440 shows as 1440, and
        // is only written back when the person changes the box.
        var number = new NumericUpDown { Minimum = 0, Maximum = maximum, Value = Math.Max(0, Math.Min(maximum, value)), Width = UiTheme.Scaled(90) };
        number.ValueChanged += (_, _) => Change(s => set(s, (int)number.Value));
        Row(stack, text, number);
    }

    private static void Row(TableLayoutPanel stack, string caption, Control field)
    {
        stack.Controls.Add(new Label { Text = caption, AutoSize = true, Margin = new Padding(3, 7, 8, 3) });
        stack.Controls.Add(field);
    }

    private void Change(Action<AppSettings> change)
    {
        // Only IOException and UnauthorizedAccessException become a warning. Any other exception
        // from Update passes on out of the event handler.
        try { SettingsService.Update(_settings, change); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "The setting could not be saved:\r\n\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // ---------------------------------------------------------------- owners

    private Control BuildOwners()
    {
        _owners.Width = UiTheme.Scaled(500);
        _owners.Height = UiTheme.Scaled(250);
        _owners.SelectedIndexChanged += (_, _) => ShowOwner();
        _code.Width = UiTheme.Scaled(120);
        _name.Width = UiTheme.Scaled(260);
        _kind.Items.AddRange(["Stock", "Tools"]);
        _kind.SelectedIndex = 0;

        var add = new Button { Text = "Add as a new owner", AutoSize = true };
        add.Click += (_, _) => EditOwners(() =>
        {
            // Add takes the raw box texts and returns the new owner's id, so FillOwners can select
            // the new entry.
            var added = _repository.AddOwner(_code.Text, _name.Text, (OwnerKind)_kind.SelectedIndex);
            return added.Id;
        });
        _rename.Click += (_, _) => EditOwners(() =>
        {
            // Selected is not null here, because ShowOwner disables Rename and Hide whenever
            // nothing is selected.
            var owner = Selected!;
            // Rename writes the trimmed code and name only. The Holds choice is not copied back to
            // the owner.
            owner.Code = _code.Text.Trim();
            owner.Name = _name.Text.Trim();
            _repository.UpdateOwner(owner);
            return owner.Id;
        });
        _hide.Click += (_, _) => EditOwners(() =>
        {
            var owner = Selected!;
            // The flag is toggled, so one button hides an active owner and shows a hidden one;
            // ShowOwner sets its caption to match.
            owner.IsActive = !owner.IsActive;
            _repository.UpdateOwner(owner);
            return owner.Id;
        });

        var stack = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
        stack.Controls.Add(_owners);
        stack.SetColumnSpan(_owners, 2);
        Row(stack, "Code", _code);
        Row(stack, "Name", _name);
        Row(stack, "Holds", _kind);
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        buttons.Controls.AddRange([add, _rename, _hide]);
        stack.Controls.Add(buttons);
        stack.SetColumnSpan(buttons, 2);

        FillOwners(null);
        return stack;
    }

    private void FillOwners(int? select)
    {
        // The list is rebuilt from the database with inactive owners included, so it shows what
        // was actually saved rather than the Owner objects edited in memory.
        _owners.Items.Clear();
        foreach (var owner in _repository.GetOwners(includeInactive: true))
        {
            _owners.Items.Add(new OwnerItem(owner));
            // A null select never equals an Id, so nothing gets selected. Setting SelectedIndex
            // raises SelectedIndexChanged, which fills the boxes from that owner.
            if (owner.Id == select) _owners.SelectedIndex = _owners.Items.Count - 1;
        }
        // Called again after the loop so the buttons are disabled when the loop selected nothing.
        ShowOwner();
    }

    private Owner? Selected => (_owners.SelectedItem as OwnerItem)?.Owner;

    private void ShowOwner()
    {
        var owner = Selected;
        _rename.Enabled = _hide.Enabled = owner is not null;
        _hide.Text = owner is { IsActive: false } ? "Show" : "Hide";
        // With no owner selected the boxes keep their text, so after a refused add the person's
        // typing is still there to correct.
        if (owner is null) return;
        _code.Text = owner.Code;
        _name.Text = owner.Name;
        _kind.SelectedIndex = (int)owner.Kind;
    }

    // A blank code, or one another owner has, is refused with a message and nothing changes.
    private void EditOwners(Func<int> change)
    {
        // This check reads the Code box and runs before any of the three actions.
        if (_code.Text.Trim().Length == 0)
        {
            MessageBox.Show(this, "Give the owner a code - it names its sheet in an export.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            // OwnersChanged is set only after the change and the refill both succeed, so a refused
            // edit leaves it as it was.
            FillOwners(change());
            OwnersChanged = true;
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            // Error code 19 is SQLite's constraint failure and is reported as a duplicate code.
            // FillOwners(null) then reloads the list, so an Owner edited in memory by Rename or
            // Hide is replaced by what the database still holds.
            MessageBox.Show(this, $"There is already an owner {_code.Text.Trim()}.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            FillOwners(null);
        }
    }

    /// <summary>
    /// Wraps an owner for the ListBox, which displays each item through ToString. An active stock
    /// owner reads "MEUS  -  name  (stock)"; a hidden tools owner ends "(tools, hidden)".
    /// </summary>
    private sealed class OwnerItem(Owner owner)
    {
        public Owner Owner { get; } = owner;
        public override string ToString() =>
            $"{Owner.Code}  -  {Owner.Name}  ({(Owner.IsToolInventory ? "tools" : "stock")}{(Owner.IsActive ? "" : ", hidden")})";
    }
}
