/*
 * Shows every record that shares this part's manufacturer, part number and owner, with each
 * record's quantity and share of the total, and lets the user move units from one record to
 * another. The constructor loads the group through Reload and then builds the header, list and
 * footer. Fill paints all three from _group. MoveStock picks a source record and opens
 * MoveStockDialog for the amount and destination. It then calls the repository's MoveQuantity,
 * reloads and refills. Changed tells the caller that a move was stored.
 */
using WarehouseInventory.Core.Data;
using WarehouseInventory.Core.Models;
using WarehouseInventory.Core.Services;

namespace WarehouseInventory.App;

/// <summary>
/// Every record of a part held by the same owner, side by side. The part's
/// own record — its core identity, its levels and its notes — is untouched.
///
/// What can be done from here is deliberately side by side: one location's units
/// are moved to another location, with no combining, no choosing a master record,
/// and nothing rewritten to pretend the sites agreed.
/// </summary>
public sealed class PartLocationsDialog : Form
{
    private readonly IPartRepository _repository;
    private readonly Part _part;
    /// <summary>
    /// Not readonly because MoveStock replaces it with a fresh Reload after each move attempt.
    /// </summary>
    private PartGroup _group;

    private readonly ListView _locations = new();
    private readonly Label _summary = new() { AutoSize = true, Font = UiTheme.BoldFont };
    private readonly Label _levels = new() { AutoSize = true, ForeColor = Color.DimGray };
    private readonly Button _move = new() { Text = "Move stock…", AutoSize = true };

    public PartLocationsDialog(IPartRepository repository, Part part)
    {
        _repository = repository;
        _part = part;
        // Must run before BuildList, because Fill reads _group to build the rows and labels.
        _group = Reload();

        Text = $"Where {part.DisplayName} is kept";
        StartPosition = FormStartPosition.CenterParent;
        AppIcon.Apply(this);
        AutoScaleMode = AutoScaleMode.Font;
        MinimizeBox = false;
        MaximizeBox = false;
        ClientSize = new Size(UiTheme.Scaled(560), UiTheme.Scaled(380));

        BuildList();
        // The list docks to Fill and is added first, so it is laid out last and takes only the
        // space the Bottom footer and Top header leave.
        Controls.Add(_locations);
        Controls.Add(BuildFooter());
        Controls.Add(BuildHeader());
    }

    /// <summary>True if stock was moved, so the grid behind can repaint.</summary>
    public bool Changed { get; private set; }

    private PartGroup Reload()
    {
        // Matches are narrowed to records with the same owner, so other owners' stock of the same
        // part never appears or becomes a move target.
        var records = _repository.FindPossibleMatches(_part.Manufacturer, _part.ManufacturerPartNumber)
            .Where(p => p.OwnerId == _part.OwnerId)
            .ToList();
        // Falls back to the opened part on its own, so there is always at least one record to
        // group.
        if (records.Count == 0) records.Add(_part);
        // Only the first group is shown. Its Locations, totals and levels drive everything in
        // Fill.
        return StockLevels.Group(records).First();
    }

    // ---------------------------------------------------------------- layout

    private Control BuildHeader()
    {
        var panel = new Panel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12, 10, 12, 10), BackColor = UiTheme.PanelBack };
        var stack = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
        stack.Controls.Add(_summary);
        stack.Controls.Add(_levels);
        panel.Controls.Add(stack);
        return panel;
    }

    private Control BuildFooter()
    {
        var panel = new Panel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(12, 8, 12, 8) };

        _move.MinimumSize = new Size(UiTheme.Scaled(130), UiTheme.InputHeight);
        _move.BackColor = UiTheme.Accent;
        _move.ForeColor = Color.White;
        _move.FlatStyle = FlatStyle.Flat;
        // The Move button's Enabled state and colours are set in Fill, not here, so they follow
        // the group after each reload.
        _move.Click += (_, _) => MoveStock();

        var close = new Button { Text = "Close", DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = new Size(UiTheme.Scaled(110), UiTheme.InputHeight) };

        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        actions.Controls.AddRange(new Control[] { _move, close });
        panel.Controls.Add(actions);

        // Close is both accept and cancel, so Enter and Escape each dismiss the dialog with OK.
        AcceptButton = close;
        CancelButton = close;
        return panel;
    }

    private void BuildList()
    {
        _locations.Dock = DockStyle.Fill;
        _locations.View = View.Details;
        _locations.FullRowSelect = true;
        _locations.MultiSelect = false;
        _locations.HideSelection = false;
        _locations.Font = UiTheme.BaseFont;

        _locations.Columns.Add("Section", UiTheme.Scaled(130));
        _locations.Columns.Add("Aisle", UiTheme.Scaled(110));
        _locations.Columns.Add("On hand", UiTheme.Scaled(90), HorizontalAlignment.Right);
        _locations.Columns.Add("Share", UiTheme.Scaled(90), HorizontalAlignment.Right);
        _locations.Columns.Add("Last counted", UiTheme.Scaled(130));

        Fill();
    }

    private void Fill()
    {
        // Repainting is suspended while the rows are cleared and rebuilt, and resumed by EndUpdate
        // below.
        _locations.BeginUpdate();
        _locations.Items.Clear();

        int total = _group.TotalQuantity;
        foreach (var location in _group.Locations)
        {
            // Share is each record's part of the total, rounded to a whole percent; for example, 3
            // of 12 shows as 25%. A total of 0 leaves it blank rather than dividing by zero.
            string share = total > 0 ? $"{location.Quantity * 100.0 / total:N0}%" : "";
            // Tag holds the location record itself, so MoveStock can read the chosen source
            // straight back from the selected row.
            var item = new ListViewItem(location.Section.Length == 0 ? "(none)" : location.Section) { Tag = location };
            item.SubItems.Add(location.Aisle);
            item.SubItems.Add(location.Quantity.ToString());
            item.SubItems.Add(share);
            item.SubItems.Add(location.UpdatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
            // The record the dialog was opened for is shown in bold so it stands out among its
            // sites.
            if (location.Id == _part.Id) item.Font = UiTheme.BoldFont;
            _locations.Items.Add(item);
        }
        _locations.EndUpdate();

        // The status shown is for the whole part across its sites, with the
        // per-site mix written out in the list.
        _summary.Text = _group.IsSplit
            ? $"{_group.TotalQuantity} on hand in total, across {_group.Locations.Count} places"
            : $"{_group.TotalQuantity} on hand, all in one place";

        // Levels are reported from the group, not the single record, so status and reorder amount
        // reflect the part's total across all places.
        _levels.Text = _group.Minimum is null
            ? "No levels set, so nothing is ever reported as low."
            : $"Minimum {_group.Minimum}, maximum {_group.Maximum?.ToString() ?? "none"} — "
              + $"for the part as a whole. Status: {StockStatusCalculator.Describe(_group.Status)}" +
              (_group.NeedsReorder ? $", order {_group.SuggestedOrderQuantity}." : ".");

        // Moving needs a second place to receive the units, so the button is live only when the
        // group is split.
        _move.Enabled = _group.IsSplit;
        _move.BackColor = _move.Enabled ? UiTheme.Accent : Color.FromArgb(184, 192, 200);
        _move.ForeColor = _move.Enabled ? Color.White : Color.FromArgb(96, 96, 96);
    }

    // ---------------------------------------------------------------- actions

    private void MoveStock()
    {
        // The selected location is where the units come from.
        Part? from = _locations.SelectedItems.Count > 0
            ? _locations.SelectedItems[0].Tag as Part
            : _group.Locations.FirstOrDefault(p => p.Id == _part.Id);
        // from is null when no row is selected and the opened record is not among the group's
        // locations.
        if (from is null)
        {
            MessageBox.Show(this, "Pick the place the stock is coming from.", "Move stock", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Destinations exclude the source; with none left the method returns without a message.
        var destinations = _group.Locations.Where(p => p.Id != from.Id).ToList();
        if (destinations.Count == 0) return;

        using var dialog = new MoveStockDialog(from, destinations);
        // Cancelling the amount dialog leaves everything as it was, with no repository call and no
        // reload.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            // Changed is set only once MoveQuantity returns; if it throws, the error is shown and
            // Changed keeps its previous value.
            _repository.MoveQuantity(from.Id, dialog.Destination.Id, dialog.Amount);
            Changed = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not move the stock - nothing has been changed.\r\n\r\n" + ex.Message,
                "Move stock", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // Reloading after both success and failure makes the list show the quantities as stored,
        // not as the user expected them.
        _group = Reload();
        Fill();
    }
}

/// <summary>
/// How many units to move, and from where to where — said out loud, because
/// this is the one action on the screen that changes several rows at once.
/// </summary>
public sealed class MoveStockDialog : Form
{
    /// <summary>
    /// The source record; its Quantity is the upper bound for the amount and the starting figure in
    /// the preview.
    /// </summary>
    private readonly Part _from;
    private readonly TextBox _amount = new();
    private readonly ComboBox _to = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Label _effect = new() { AutoSize = true, ForeColor = Color.DimGray };
    private readonly Button _save = new() { Text = "Move", AutoSize = true };

    public MoveStockDialog(Part from, IReadOnlyList<Part> destinations)
    {
        _from = from;

        Text = "Move stock";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        AppIcon.Apply(this);
        MinimizeBox = false;
        MaximizeBox = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AutoScaleMode = AutoScaleMode.Font;
        Padding = new Padding(16);

        _amount.Width = UiTheme.Scaled(90);
        _amount.Height = UiTheme.InputHeight;
        _amount.TextAlign = HorizontalAlignment.Center;
        // Starts at 1 so a valid amount is ready whenever the source has stock.
        _amount.Text = "1";
        _amount.TextChanged += (_, _) => Recalculate();

        _to.Width = UiTheme.Scaled(240);
        foreach (var part in destinations) _to.Items.Add(new Choice(part));
        // Requires a non-empty destinations list, since selecting index 0 of an empty combo
        // throws. PartLocationsDialog returns early before calling with none.
        _to.SelectedIndex = 0;
        _to.SelectedIndexChanged += (_, _) => Recalculate();

        _save.MinimumSize = new Size(UiTheme.Scaled(110), UiTheme.InputHeight);
        _save.FlatStyle = FlatStyle.Flat;
        _save.Click += (_, _) => Commit();
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(UiTheme.Scaled(110), UiTheme.InputHeight) };

        var stack = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 1 };
        stack.Controls.Add(new Label { AutoSize = true, Font = UiTheme.BoldFont, Text = $"From {from.Location} — {from.Quantity} on hand" });
        stack.Controls.Add(new Label { Text = "How many", AutoSize = true, Margin = new Padding(3, 12, 3, 2) });
        stack.Controls.Add(_amount);
        stack.Controls.Add(new Label { Text = "To", AutoSize = true, Margin = new Padding(3, 10, 3, 2) });
        stack.Controls.Add(_to);
        stack.Controls.Add(_effect);

        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 14, 0, 0) };
        buttons.Controls.AddRange(new Control[] { _save, cancel });
        stack.Controls.Add(buttons);

        Controls.Add(stack);
        AcceptButton = _save;
        CancelButton = cancel;

        // Focus goes to the amount with its text selected, so typing replaces the default 1.
        Shown += (_, _) => { _amount.Focus(); _amount.SelectAll(); };
        // Runs once before the dialog is shown, so the preview and the Save button state match the
        // initial values.
        Recalculate();
    }

    /// <summary>
    /// Set only by Commit, so it stays 0 unless the dialog closes through Move.
    /// </summary>
    public int Amount { get; private set; }

    /// <summary>
    /// The combo is a DropDownList with index 0 chosen at construction, so a selection is assumed
    /// to exist.
    /// </summary>
    public Part Destination => ((Choice)_to.SelectedItem!).Part;

    /// <summary>
    /// Accepts only a whole number from 1 to the source's quantity. With 3 on hand, " 2 " gives 2,
    /// while "5", "0" or "abc" give null.
    /// </summary>
    private int? Typed =>
        int.TryParse(_amount.Text.Trim(), out var value) && value > 0 && value <= _from.Quantity
            ? value
            : null;

    private void Recalculate()
    {
        var destination = _to.SelectedItem as Choice;
        var amount = Typed;

        if (amount is null || destination is null)
        {
            // A source with 0 on hand can never yield a valid amount, so it gets its own message
            // instead of an empty range.
            _effect.Text = _from.Quantity == 0
                ? "There is nothing here to move."
                : $"Enter between 1 and {_from.Quantity}.";
            _effect.ForeColor = Color.Firebrick;
        }
        else
        {
            // Shows both sides after the move; for example, moving 4 from 10 into a place holding
            // 3 reads 10 → 6 and 3 → 7.
            _effect.Text =
                $"{_from.Location}: {_from.Quantity} → {_from.Quantity - amount.Value}      " +
                $"{destination.Part.Location}: {destination.Part.Quantity} → {destination.Part.Quantity + amount.Value}";
            _effect.ForeColor = Color.DimGray;
        }

        // Move is enabled only when both an amount and a destination are valid.
        _save.Enabled = amount is not null && destination is not null;
        _save.BackColor = _save.Enabled ? UiTheme.Accent : Color.FromArgb(184, 192, 200);
        _save.ForeColor = _save.Enabled ? Color.White : Color.FromArgb(96, 96, 96);
    }

    private void Commit()
    {
        // Reads Typed again, so only a validated amount is returned; invalid text leaves the
        // dialog open.
        if (Typed is not { } amount) return;
        Amount = amount;
        DialogResult = DialogResult.OK;
        Close();
    }

    private sealed record Choice(Part Part)
    {
        /// <summary>
        /// This text is what the combo lists for each destination. A blank location is shown as
        /// "(no location)".
        /// </summary>
        public override string ToString() =>
            $"{(Part.Location.Length == 0 ? "(no location)" : Part.Location)} — {Part.Quantity} on hand";
    }
}
