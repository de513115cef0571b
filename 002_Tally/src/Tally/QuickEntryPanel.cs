using WarehouseInventory.Core.Data;
using WarehouseInventory.Core.Models;

namespace WarehouseInventory.App;

/// <summary>
/// The always-visible row for adding a part quickly.
/// Enter in any field submits; Enter in an empty required field warns instead of failing silently.
/// </summary>
public sealed class QuickEntryPanel : UserControl
{
    private readonly IPartRepository _repository;

    /// <summary>
    /// The owners that count as "in scope" right now. When it names more than one, a part that is
    /// already on hand under a different one still counts as a match — picking its part number is
    /// what makes the add form prompt, where it would otherwise look like a new part. The owner
    /// box itself stays hidden until there is an actual choice.
    /// </summary>
    public IReadOnlyCollection<int> OwnerIdsInScope { get; set; } = Array.Empty<int>();

    /// <summary>
    /// DropDownList allows only listed owners, so SelectedItem is always an Owner or nothing.
    /// </summary>
    private readonly ComboBox _owner = NewCombo(ComboBoxStyle.DropDownList, 120);
    private readonly ComboBox _manufacturer = NewCombo(ComboBoxStyle.DropDown, 140);
    private readonly TextBox _partNumber = NewText(160);

    /// <summary>
    /// Raised when somebody is about to add a part number that is already on hand — with the part
    /// they would otherwise create. Wired by the host to open that part's edit box directly, so they
    /// add to what is there instead of creating a duplicate and merging later.
    /// </summary>
    public event EventHandler<Part>? MatchSelected;

    private readonly TextBox _description = NewText(165);
    private readonly ComboBox _section = NewCombo(ComboBoxStyle.DropDown, 100);
    private readonly ComboBox _aisle = NewCombo(ComboBoxStyle.DropDown, 80);
    private readonly TextBox _quantity = NewText(60);
    private readonly ComboBox _assignedTo = NewCombo(ComboBoxStyle.DropDown, 130);
    private readonly TextBox _serial = NewText(95);
    private readonly Button _add = new()
    {
        Text = "Add  (Enter)",
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink
    };

    private readonly Label _hint = new() { Dock = DockStyle.Top, AutoSize = true, ForeColor = Color.DimGray, Margin = Padding.Empty };
    private readonly Label _assignedToLabel = NewLabel("Assigned to");
    private readonly Label _serialLabel = NewLabel("Serial #");
    private readonly Label _partNumberLabel = NewLabel("Manufacturer Part #");
    private readonly Label _quantityLabel = NewLabel("Quantity");
    private readonly Label _ownerLabel = NewLabel("Owner");
    private Control? _ownerBox;
    private Control? _quantityBox;
    private Control? _assignedToBox;
    private Control? _serialBox;

    // The "this part number looks like one already on hand" notice. It stays on screen until
    // somebody either opens that part or chooses to add here anyway — it never blocks the part
    // number from being typed, because a different manufacturer can legitimately reuse one.
    private readonly Panel _matchStrip = new() { Dock = DockStyle.Top, AutoSize = true, Visible = false };
    private readonly Label _matchText = new() { AutoSize = true, Margin = new Padding(6, 6, 12, 6) };
    private readonly Button _goToMatch = new() { Text = "Go to it", AutoSize = true };
    private readonly Button _dismissMatch = new() { Text = "Add here anyway", AutoSize = true };

    private readonly FlowLayoutPanel _fields = new()
    {
        Dock = DockStyle.Top,
        AutoSize = false,
        FlowDirection = FlowDirection.LeftToRight,
        WrapContents = true,
        Margin = Padding.Empty,
        Padding = Padding.Empty
    };

    /// <summary>
    /// Tooltips stay up for 20 seconds so the longer field help can be read.
    /// </summary>
    private readonly ToolTip _tips = new() { AutoPopDelay = 20000, InitialDelay = 400, ReshowDelay = 100 };

    /// <summary>
    /// Fired once the fields form a valid entry. The host decides what to do with it
    /// (add, merge into existing, etc.).
    /// </summary>
    public event EventHandler<PartEntry>? EntrySubmitted;

    // Which parts were shown as "already on hand", and the part number they were shown for.
    // The warning panel and what happens on Add have to agree.
    private IReadOnlyList<Part> _matches = Array.Empty<Part>();
    private string? _lastCheckedKey;
    private bool _toolsMode;

    public QuickEntryPanel(IPartRepository repository)
    {
        _repository = repository;

        Dock = DockStyle.Top;
        Padding = new Padding(8);
        BackColor = UiTheme.PanelBack;

        // The tab page lays this out, and without an explicit height it keeps whatever was there
        // before — so when the notice strip appears it looks like a separate panel has been added.
        // Owning the whole height here is what makes it read as one bar.
        AutoSize = false;

        _add.MinimumSize = new Size(UiTheme.Scaled(130), UiTheme.InputHeight);
        _add.Padding = new Padding(8, 2, 8, 2);
        _add.BackColor = UiTheme.Accent;
        _add.ForeColor = Color.White;
        _add.FlatStyle = FlatStyle.Flat;
        _add.Click += (_, _) => Submit();

        // At this point no owner is selected, so this shows the stock wording. ApplyOwnerKind
        // replaces it once owners are loaded.
        ApplyHint();

        // These four are kept because ApplyOwnerKind toggles their visibility. They must be
        // assigned before anything can call it, which is why the SelectedIndexChanged handler and
        // ReloadOwners come later.
        _ownerBox = Box(_ownerLabel, _owner);
        _quantityBox = Box(_quantityLabel, _quantity);
        _assignedToBox = Box(_assignedToLabel, _assignedTo);
        _serialBox = Box(_serialLabel, _serial);

        _fields.Controls.AddRange(new Control[]
        {
            _ownerBox,
            Box(NewLabel("Manufacturer"), _manufacturer),
            Box(_partNumberLabel, _partNumber),
            Box(NewLabel("Description"), _description),
            Box(NewLabel("Section"), _section),
            Box(NewLabel("Aisle"), _aisle),
            _quantityBox,
            _assignedToBox,
            _serialBox,
            Box(NewLabel(" "), _add)
        });

        BuildMatchStrip();
        // Docked controls are laid out from the last one added to the first. Adding them in this
        // order puts the fields at the top, the notice strip under them and the hint at the
        // bottom.
        Controls.Add(_hint);
        Controls.Add(_matchStrip);
        Controls.Add(_fields);

        // Enter anywhere in the row adds the entry — fewer clicks and hands off the keyboard
        // during a walk-through count.
        Control[] allFields = { _owner, _manufacturer, _partNumber, _description, _section, _aisle, _quantity, _assignedTo, _serial, _add };
        // The tab order follows this array, with Add last.
        for (int i = 0; i < allFields.Length; i++)
        {
            allFields[i].TabIndex = i;
            allFields[i].KeyDown += OnFieldKeyDown;
        }
        ApplyFieldHelp();

        _section.Leave += (_, _) => ReloadAisles();
        _owner.SelectedIndexChanged += (_, _) => ApplyOwnerKind();

        // Warn as soon as the part number is known, not just at submit.
        _partNumber.Leave += (_, _) => CheckForExisting();

        // ReloadOwners already ends in ApplyOwnerKind. The last call also covers the case where no
        // owner was selected.
        ReloadOwners();
        ReloadLocations();
        ApplyOwnerKind();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        // Wrapped fields are the whole point here — this row only works because there is never a
        // horizontal scrollbar. But they also grow taller when a window is too narrow to hold the
        // row, and `Dock = Top` stops there: it sets only the width, so whatever height the row
        // last had carries on and the rest of the tab is simply cut off. The fix is to let the row
        // take the height it asks for.
        //
        // Ask the flow how tall it would be if it could spread across the width it is actually
        // given; that is the number that tracks the window. Done from OnLayout rather than handling
        // Resize because by then the window has its final size rather than the size on the way to it.
        if (_fields is null)
        {
            base.OnLayout(e);
            return;
        }

        // This is never less than 1, so a panel narrower than its padding still measures with a
        // real width. For example, width 10 with 16 of padding measures at 1.
        int available = Math.Max(1, ClientSize.Width - Padding.Horizontal);
        int wanted = _fields.GetPreferredSize(new Size(available, 0)).Height;
        if (_fields.Height != wanted)
        {
            _fields.Height = wanted;
        }

        // Every height this panel grows by is set explicitly, because `Dock = Top` sets only the
        // width — the height always belongs to whoever put it on the form, and that has not changed.
        int needed = Padding.Vertical + wanted + _hint.Height + (_matchStrip.Visible ? _matchStrip.Height : 0);
        // Assigning only on a change keeps each layout pass from asking for another.
        if (Height != needed)
        {
            Height = needed;
        }

        base.OnLayout(e);
    }

    // The tooltip is a component, and created on its own it has no parent — so nothing disposes
    // it unless this panel does.
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _tips.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>Which owner the entry box is aiming at, for the host deciding which kind of entry this is.</summary>
    public int? SelectedOwnerId => (_owner.SelectedItem as Owner)?.Id;

    /// <summary>True once the box is aiming at a tool inventory — there is no quantity for a tool.</summary>
    public bool IsToolEntry => (_owner.SelectedItem as Owner)?.IsToolInventory == true;

    /// <summary>
    /// Put the entry box into the kind of inventory this tab shows. In tools mode the Owner list holds
    /// the tool inventories and nothing else.
    /// </summary>
    public void SetToolsMode(bool tools)
    {
        // The mode is set before reloading so that the owner filter uses the new kind. The reset
        // comes after, so its tool quantity of "1" follows the newly selected owner.
        _toolsMode = tools;
        ReloadOwners();
        ResetForNextPart();
    }

    /// <summary>Put the cursor where the work is for the next part — the part number.</summary>
    public void FocusEntry()
    {
        _partNumber.Focus();
        _partNumber.SelectAll();
    }

    /// <summary>Select an owner by id (used when a party is added or the user jumps to one).</summary>
    public void SelectOwner(int ownerId)
    {
        foreach (var item in _owner.Items)
        {
            if (item is Owner owner && owner.Id == ownerId)
            {
                _owner.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>Fill the fields from an existing part (opened by clicking its row).</summary>
    public void PrefillFrom(Part part)
    {
        SelectOwner(part.OwnerId);
        _manufacturer.Text = part.Manufacturer;
        _partNumber.Text = part.ManufacturerPartNumber;
        _description.Text = part.Description;
        // Deliberately NOT the location — most edits are simply not about where a part is.
        // Anybody who does want to move one just types the new location in.
        _section.Text = "";
        _aisle.Text = "";
        _quantity.Text = "";
        _serial.Text = "";

        // The part being edited is already known here — opening a row is how it was chosen out of
        // search results, so it is not the near-duplicate situation the warning exists for.
        HideMatchStrip();
        // Marking the prefilled text as already checked means submitting it unchanged raises no
        // warning. Editing the manufacturer or part number brings the check back.
        _lastCheckedKey = CheckKey();
        _section.Focus();
    }

    /// <summary>Tell the entry box a new owner exists so it shows up in the list.</summary>
    public void ReloadOwners()
    {
        // This is read before Items.Clear drops the selection. If that owner is no longer offered,
        // the first one is used. An empty list leaves nothing selected, which Submit reports.
        int? keep = SelectedOwnerId;

        // Only inventories of THIS kind are offered — showing tool owners in a stock entry box, or
        // stock owners in a tool one, is how a return-to-crib ends up recorded against a supplier.
        _owner.Items.Clear();
        foreach (var owner in _repository.GetOwners(false).Where(o => o.IsToolInventory == _toolsMode))
        {
            _owner.Items.Add(owner);
        }
        if (keep is not null)
        {
            SelectOwner(keep.Value);
        }
        if (_owner.SelectedIndex < 0 && _owner.Items.Count > 0)
        {
            _owner.SelectedIndex = 0;
        }

        // Only worth a box when there is actually a choice to make.
        if (_ownerBox is not null)
        {
            // With one owner or none, the box stays hidden and the single owner, if any, is used
            // without asking.
            _ownerBox.Visible = _owner.Items.Count > 1;
        }

        ApplyOwnerKind();
    }

    /// <summary>Refresh location hints (suggestions) from the part list.</summary>
    public void ReloadLocations()
    {
        // The typed text is saved and put back, so refreshing the suggestions does not lose what
        // is in the box.
        string currentSection = _section.Text;
        _section.Items.Clear();
        foreach (string section in _repository.GetSections())
        {
            _section.Items.Add(section);
        }
        _section.Text = currentSection;

        // Suggestions from BOTH stock and tool inventories. Stock and tools are built by different
        // people who have no common list — so what one inventory has already been called is the
        // most likely thing the other one means, and offering DeWalt here beats making anyone
        // re-key the same name.
        string manufacturer = _manufacturer.Text;
        _manufacturer.Items.Clear();
        // Ignoring case keeps the first spelling met, so "Bosch" and "BOSCH" show once. Blank
        // manufacturers are never offered.
        foreach (string value in _repository.Search(PartFilter.All)
            .Select(p => p.Manufacturer)
            .Where(v => v.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(v => v))
        {
            _manufacturer.Items.Add(value);
        }
        _manufacturer.Text = manufacturer;

        string assignedTo = _assignedTo.Text;
        _assignedTo.Items.Clear();
        foreach (string name in _repository.GetAssignees())
        {
            _assignedTo.Items.Add(name);
        }
        _assignedTo.Text = assignedTo;

        ReloadAisles();
    }

    /// <summary>
    /// Aisles depend on the section text, which is why this reruns when the section field is left.
    /// </summary>
    private void ReloadAisles()
    {
        string current = _aisle.Text;
        _aisle.Items.Clear();
        foreach (string aisle in _repository.GetAisles(_section.Text))
        {
            _aisle.Items.Add(aisle);
        }
        _aisle.Text = current;
    }

    /// <summary>Reset quantity/part detail fields after an add, keeping section/owner for fast batch entry.</summary>
    public void ResetForNextPart()
    {
        _partNumber.Clear();
        _description.Clear();
        _quantity.Clear();
        _serial.Clear();
        HideMatchStrip();
        // Null never equals a real key, so the next submit always runs the check.
        _lastCheckedKey = null;

        // Tools are one apiece, so the number there is the asset and the options that follow it are
        // what actually vary — back to one, like stock is back to nothing.
        if (IsToolEntry)
        {
            _quantity.Text = "1";
        }

        FocusEntry();
    }

    /// <summary>
    /// Bring the entry box in line with what it is about to be asked for, and tell the person so.
    /// </summary>
    private void ApplyFieldHelp()
    {
        Help(_owner, _ownerLabel, _toolsMode
            ? FieldHelp.ToolSet
            : FieldHelp.Owner);
        Help(_manufacturer, null, FieldHelp.Manufacturer);
        Help(_partNumber, _partNumberLabel, _toolsMode
            ? FieldHelp.Model
            : FieldHelp.PartNumber);
        Help(_description, null, FieldHelp.Description);
        Help(_section, null, FieldHelp.Section);
        Help(_aisle, null, FieldHelp.Aisle);
        Help(_quantity, _quantityLabel, FieldHelp.Quantity);
        Help(_assignedTo, _assignedToLabel, FieldHelp.AssignedTo);
        Help(_serial, _serialLabel, FieldHelp.Serial);

        _tips.SetToolTip(_add, "Saves the row and goes back to the part number, ready for the next one.");
    }

    private void ApplyHint()
    {
        _hint.Text = IsToolEntry
            ? "F1 entry row  ·  F2 find a tool  ·  Enter hands a tool over  ·  double-click opens it  ·  right-click for more"
            : "F1 entry row  ·  F2 find a part  ·  Enter changes a quantity  ·  double-click opens it  ·  right-click for more";
    }

    private void Help(Control field, Control? caption, string text)
    {
        _tips.SetToolTip(field, text);
        if (caption is not null)
        {
            _tips.SetToolTip(caption, text);
        }
    }

    /// <summary>Show the fields that matter for what is selected — tools have a holder, stock does not.</summary>
    private void ApplyOwnerKind()
    {
        bool tool = IsToolEntry;

        // The null-forgiving operators rely on the constructor having assigned these boxes first.
        _assignedToBox!.Visible = tool;

        // The serial number is offered for both stock and tools.
        _serialBox!.Visible = true;

        // A tool is one apiece (it has a serial number to tell it apart), so there is no quantity to
        // ask for — check one out, back one in, or change its state.
        _quantityBox!.Visible = !tool;
        if (tool)
        {
            // A tool's hidden quantity is kept at 1 so that it is never left with a stock count.
            _quantity.Text = "1";
        }

        _partNumberLabel.Text = tool ? "Model" : "Manufacturer Part #";

        Help(_partNumber, _partNumberLabel, tool
            ? FieldHelp.Model
            : FieldHelp.PartNumber);

        Help(_owner, _ownerLabel, tool
            ? FieldHelp.ToolSet
            : FieldHelp.Owner);

        ApplyHint();
    }

    /// <summary>The warning bar and the two ways out of it. Nothing here runs until it is shown.</summary>
    private void BuildMatchStrip()
    {
        _matchStrip.BackColor = UiTheme.AtMinBack;

        _goToMatch.Click += (_, _) =>
        {
            // _matches can be empty if the strip was hidden in between, so the event is only
            // raised when there is a part to send.
            if (_matches.Count > 0)
            {
                MatchSelected?.Invoke(this, _matches[0]);
            }
            // The match is raised before hiding, because HideMatchStrip empties _matches.
            HideMatchStrip();
        };

        _dismissMatch.Click += (_, _) =>
        {
            HideMatchStrip();

            // They have decided, so stop asking and put the cursor back where the row continues.
            _section.Focus();
        };

        var holder = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = new Padding(4, 2, 4, 2)
        };
        holder.Controls.AddRange(new Control[] { _matchText, _goToMatch, _dismissMatch });
        _matchStrip.Controls.Add(holder);
    }

    /// <summary>
    /// If a part number is already on hand for the manufacturer just entered, say so before the
    /// user goes on to add a duplicate. Warning, not blocking — see <see cref="_matchStrip"/>.
    /// </summary>
    private void CheckForExisting()
    {
        // The key is recorded even when the part number is blank or the lookup fails. Submit will
        // not check again for the same text, so a failed lookup lets that entry through unwarned.
        _lastCheckedKey = CheckKey();

        if (string.IsNullOrWhiteSpace(_partNumber.Text))
        {
            HideMatchStrip();
            return;
        }

        // A failed lookup means the answer is unknown, not that the part is new — and an entry
        // box that throws while somebody is mid-entry has lost their work, which is far worse than
        // missing a duplicate. So a failed check is a check that says nothing.
        IEnumerable<Part> found;
        try
        {
            found = _repository.FindPossibleMatches(_manufacturer.Text, _partNumber.Text);
        }
        catch (Exception)
        {
            HideMatchStrip();
            return;
        }

        // Scope to the owners when there are any in play — finding a part that is on hand under the
        // owner you are NOT looking at is the whole point (it is what triggers the prompt in time to
        // add it under the right one). Skipped only when nobody is in scope, which keeps the check
        // working before the panel has been handed an owner to worry about.
        if (OwnerIdsInScope.Count > 0)
        {
            // The filter is lazy and reads OwnerIdsInScope when ToList runs on the next line.
            found = found.Where(m => OwnerIdsInScope.Contains(m.OwnerId));
        }

        _matches = found.ToList();

        if (_matches.Count == 0)
        {
            HideMatchStrip();
            return;
        }

        // Only the first match is described and opened by "Go to it". The others are only counted
        // in the "+n more".
        Part match = _matches[0];
        string where = match.Location.Length == 0 ? "no location recorded" : match.Location;
        string extra = _matches.Count > 1 ? $"  (+{_matches.Count - 1} more)" : "";

        // A tool's wording has to name who is holding it — a "1 on hand" reads as nonsense for
        // something that is one whole tool.
        _matchText.Text = match.AssignedTo.Length > 0
            ? $"{match.OwnerCode} already has this — with {match.AssignedTo}{extra}"
            : $"{match.OwnerCode} already has this in {where} — {match.Quantity} on hand{extra}";
        _matchStrip.Visible = true;
    }

    /// <summary>Clear the warning and the matches it was shown for.</summary>
    private void HideMatchStrip()
    {
        _matches = Array.Empty<Part>();
        _matchStrip.Visible = false;
    }

    /// <summary>
    /// Both parts are trimmed and joined with a newline, so "AB" + "C" and "A" + "BC" give
    /// different keys. Spaces typed around a part number do not count as a change.
    /// </summary>
    private string CheckKey() => _manufacturer.Text.Trim() + "\n" + _partNumber.Text.Trim();

    private void OnFieldKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter)
        {
            return;
        }

        // Suppressing the key press keeps Enter from also reaching the field as a keystroke.
        e.Handled = true;
        e.SuppressKeyPress = true;
        Submit();
    }

    private void Submit()
    {
        // No selected owner is reported in one of two ways, depending on whether the list is
        // empty.
        if (SelectedOwnerId is not int ownerId)
        {
            // An empty list is a different problem from a missing choice, so reaching here is
            // worth a real message rather than a silent no-op.
            if (_owner.Items.Count == 0)
            {
                Warn($"There is no {(_toolsMode ? "tool" : "stock")} inventory to add to - add one under File ▸ Settings ▸ Owners.", _partNumber);
                return;
            }

            Warn("Choose an owner first.", _owner);
            return;
        }

        if (string.IsNullOrWhiteSpace(_partNumber.Text))
        {
            // For a tool the most recognisable identifier is its model, so that is what is asked for.
            Warn(IsToolEntry ? "Enter the tool's model." : "Enter a manufacturer part number.", _partNumber);
            return;
        }

        if (!TryParseCount(_quantity.Text, out int quantity))
        {
            Warn("Quantity must be a whole number of 0 or more.", _quantity);
            return;
        }

        // If the field changed after the last duplicate check, check now instead of
        // letting stale information slip through; a warning still on screen waits for its answer.
        if (CheckKey() != _lastCheckedKey || _matchStrip.Visible)
        {
            CheckForExisting();
            if (_matchStrip.Visible)
            {
                // Let the person decide on the warning before anything is added.
                return;
            }
        }

        EntrySubmitted?.Invoke(this, new PartEntry
        {
            OwnerId = ownerId,
            Manufacturer = _manufacturer.Text.Trim(),
            PartNumber = _partNumber.Text.Trim(),
            Description = _description.Text.Trim(),
            Section = _section.Text.Trim(),
            Aisle = _aisle.Text.Trim(),

            // A tool is one apiece (it has a serial number to tell it apart) — a "0" for one is never
            // meant, and would just confuse the Status column that reads from it.
            Quantity = IsToolEntry ? Math.Max(1, quantity) : quantity,
            AssignedTo = IsToolEntry ? _assignedTo.Text.Trim() : "",
            SerialNumber = _serial.Text.Trim()
        });
    }

    /// <summary>Blank counts as zero (an empty bin). Anything else must be a whole, non-negative number.</summary>
    private static bool TryParseCount(string text, out int value)
    {
        // Blank counts as valid and means 0.
        if (string.IsNullOrWhiteSpace(text))
        {
            value = 0;
            return true;
        }

        // " 12 " gives 12. "-1", "2.5" and "12a" are rejected.
        return int.TryParse(text.Trim(), out value) && value >= 0;
    }

    private static void Warn(string message, Control focus)
    {
        // The box is modal, so focus moves only after it closes, landing on the field to correct.
        MessageBox.Show(message, "Check the entry", MessageBoxButtons.OK, MessageBoxIcon.Information);
        focus.Focus();
    }

    private static Label NewLabel(string caption)
        => new() { Text = caption, AutoSize = true, Margin = new Padding(3, 6, 3, 0) };

    private static Control Box(Control caption, Control field)
    {
        var flow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 0, 8, 4)
        };
        flow.Controls.Add(caption);
        flow.Controls.Add(field);
        return flow;
    }

    private static TextBox NewText(int width) =>
        new() { Width = UiTheme.Scaled(width), Height = UiTheme.InputHeight, Margin = new Padding(3) };

    private static ComboBox NewCombo(ComboBoxStyle style, int width) => new()
    {
        DropDownStyle = style,
        Width = UiTheme.Scaled(width),
        Margin = new Padding(3),

        // Only the editable combos make sense to autocomplete; a plain dropdown's selected item is its whole point.
        AutoCompleteMode = style == ComboBoxStyle.DropDown ? AutoCompleteMode.SuggestAppend : AutoCompleteMode.None,
        AutoCompleteSource = style == ComboBoxStyle.DropDown ? AutoCompleteSource.ListItems : AutoCompleteSource.None
    };
}
