/*
 * Lists duplicate part groups on the left and shows the parts of the selected group in a grid,
 * with one row ticked as the survivor. Selecting a group rebuilds the bound candidate list and
 * tints the rows by the group's reason. Ticking Keep clears every other tick, and the merge button
 * is enabled only while exactly one row is ticked. A confirmed merge calls the repository with the
 * survivor's id and the other ids, counts the success, drops the group and selects the one that
 * now sits at the same position. A failed merge reports the exception message and leaves the group
 * selected; skipping moves to the next group and wraps around.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using WarehouseInventory.Core.Data;
using WarehouseInventory.Core.Models;
using WarehouseInventory.Core.Services;

namespace WarehouseInventory.App;

/// <summary>
/// Walks the duplicate groups one at a time. Each group is shown with the row most
/// likely to be the surviving record pre-selected; the user can pick another, decline
/// the group entirely, or accept the merge. A merge that fails leaves that group in
/// place rather than aborting the whole pass - the rest of the list is still worth reviewing.
/// </summary>
public sealed class DuplicateReviewDialog : Form
{
    // Why each candidate row is highlighted when its group is shown.
    private static readonly Color SpeltDifferentlyBack = Color.FromArgb(255, 199, 206);
    private static readonly Color SeveralPlacesBack = Color.FromArgb(255, 235, 156);
    private static readonly Color ToolBack = Color.FromArgb(221, 235, 247);

    private readonly IPartRepository _repository;
    private readonly ListBox _groups = new();
    private readonly DataGridView _rows = new();
    /// <summary>
    /// The grid's data source, rebuilt for each group; its Keep flags are what UpdateMergeButton
    /// and MergeSelected read.
    /// </summary>
    private readonly BindingList<CandidateRow> _candidates = new();
    private readonly Label _summary = new() { AutoSize = true, Font = UiTheme.BoldFont };
    private readonly Label _explanation = new() { AutoSize = true, ForeColor = Color.DimGray };
    private readonly Button _merge = new() { Text = "Merge into the chosen row", Enabled = false };
    /// <summary>
    /// Set per group from the reason and applied by PaintRows, which also runs after each data
    /// binding pass so that newly created grid rows pick up the tint.
    /// </summary>
    private Color _rowBack = Color.White;

    public DuplicateReviewDialog(IPartRepository repository, IReadOnlyList<DuplicateGroup> groups)
    {
        _repository = repository;

        Text = "Possible duplicates";
        StartPosition = FormStartPosition.CenterParent;
        AppIcon.Apply(this);
        AutoScaleMode = AutoScaleMode.Font;
        MinimumSize = new Size(UiTheme.Scaled(900), UiTheme.Scaled(520));
        Size = new Size(UiTheme.Scaled(1100), UiTheme.Scaled(640));

        // The grid needs its columns before the first group is selected at the end of the
        // constructor.
        BuildGrid();

        _groups.Width = UiTheme.Scaled(320);
        _groups.Dock = DockStyle.Left;
        _groups.SelectedIndexChanged += (_, _) => ShowSelectedGroup();
        foreach (var group in groups)
            _groups.Items.Add(new GroupItem(group));

        // Docking is laid out from the last added control back to the first, so the header and
        // footer span the full width, the list and splitter take the left of what remains, and the
        // grid fills the rest.
        Controls.Add(_rows);
        Controls.Add(new Splitter { Dock = DockStyle.Left, Width = 4 });
        Controls.Add(_groups);
        Controls.Add(BuildFooter());
        Controls.Add(BuildHeader(groups.Count));

        // Setting the index raises SelectedIndexChanged, which fills the grid for the first group;
        // with no groups the merge button stays disabled.
        if (_groups.Items.Count > 0)
            _groups.SelectedIndex = 0;
    }

    /// <summary>How many merges were actually made (0 => nothing changed).</summary>
    public int MergeCount { get; private set; }

    private Control BuildHeader(int groupCount)
    {
        var header = new Panel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(10, 8, 10, 8),
            BackColor = UiTheme.PanelBack
        };

        var panel = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
        panel.Controls.Add(new Label
        {
            AutoSize = true,
            Text = groupCount == 0
                ? "Nothing looks duplicated."
                : $"{groupCount} set(s) of rows look like the same thing. Pick the row to keep, then merge: "
                  + "the quantities are added together (or one tool stays one tool), every row's history is kept, "
                  + "blank details on the kept row are filled in from the others, and the notes are joined.",
            ForeColor = Color.DimGray,
            MaximumSize = new Size(UiTheme.Scaled(1000), 0)
        });
        // Both labels start empty and are filled by ShowSelectedGroup for each group.
        panel.Controls.Add(_summary);
        panel.Controls.Add(_explanation);
        header.Controls.Add(panel);
        return header;
    }

    private Control BuildFooter()
    {
        var footer = new Panel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(10, 8, 10, 8) };

        _merge.AutoSize = true;
        _merge.MinimumSize = new Size(UiTheme.Scaled(200), UiTheme.InputHeight);
        _merge.BackColor = UiTheme.Accent;
        _merge.ForeColor = Color.White;
        _merge.FlatStyle = FlatStyle.Flat;
        _merge.Click += (_, _) => MergeSelected();

        var skip = new Button
        {
            Text = "Leave this set alone",
            AutoSize = true,
            MinimumSize = new Size(UiTheme.Scaled(160), UiTheme.InputHeight)
        };
        // Skipping changes nothing and keeps the group in the list, so cycling forward returns to
        // it later.
        skip.Click += (_, _) => SelectNextGroup();

        // Because this is also the CancelButton, Escape closes with OK as well; callers should use
        // MergeCount, not the dialog result, to tell whether data changed.
        var close = new Button
        {
            Text = "Close",
            DialogResult = DialogResult.OK,
            AutoSize = true,
            MinimumSize = new Size(UiTheme.Scaled(110), UiTheme.InputHeight)
        };

        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        actions.Controls.AddRange([_merge, skip, close]);
        footer.Controls.Add(actions);

        CancelButton = close;
        return footer;
    }

    private void BuildGrid()
    {
        _rows.Dock = DockStyle.Fill;
        _rows.AutoGenerateColumns = false;
        _rows.AllowUserToAddRows = false;
        _rows.AllowUserToDeleteRows = false;
        _rows.AllowUserToResizeRows = false;
        _rows.RowHeadersVisible = false;
        _rows.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _rows.MultiSelect = false;
        _rows.BackgroundColor = Color.White;
        _rows.BorderStyle = BorderStyle.None;
        _rows.RowTemplate.Height = UiTheme.GridRowHeight;
        _rows.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        _rows.ColumnHeadersDefaultCellStyle.Font = UiTheme.BoldFont;
        _rows.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // With column generation off, the columns added below bind by DataPropertyName.
        _rows.DataSource = _candidates;

        var keep = new DataGridViewCheckBoxColumn
        {
            HeaderText = "Keep",
            DataPropertyName = nameof(CandidateRow.Keep),
            Name = nameof(CandidateRow.Keep),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            FillWeight = 45,
            MinimumWidth = UiTheme.Scaled(45)
        };
        _rows.Columns.Add(keep);
        AddColumn("Manufacturer", nameof(CandidateRow.Manufacturer), 120);
        AddColumn("Written as", nameof(CandidateRow.PartNumber), 160);
        AddColumn("Location", nameof(CandidateRow.Location), 110);
        AddColumn("Assigned to", nameof(CandidateRow.AssignedTo), 100);
        AddColumn("Quantity", nameof(CandidateRow.Count), 75);
        AddColumn("Description", nameof(CandidateRow.Description), 200);
        AddColumn("Last updated", nameof(CandidateRow.Updated), 120, "yyyy-MM-dd HH:mm");

        // A checkbox edit normally stays uncommitted until the cell loses focus; committing on the
        // dirty flag makes CellValueChanged fire on each click, so the single-survivor rule and
        // the button react at once.
        _rows.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_rows.IsCurrentCellDirty)
                _rows.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _rows.DataBindingComplete += (_, _) => PaintRows();

        // Only one row can be the survivor.
        _rows.CellValueChanged += (_, e) =>
        {
            // Column 0 is the Keep column because it is added first.
            if (e.RowIndex < 0 || e.ColumnIndex != 0)
                return;

            // Example: rows A, B and C with A ticked; ticking C clears A and B, leaving only C.
            // Unticking the only ticked row leaves none, which disables the merge button.
            if (_candidates[e.RowIndex].Keep)
            {
                for (var i = 0; i < _candidates.Count; i++)
                    if (i != e.RowIndex)
                        _candidates[i].Keep = false;
            }

            // CandidateRow raises no change notifications, so the grid is repainted to show the
            // ticks cleared in code.
            _rows.Refresh();
            UpdateMergeButton();
        };
    }

    private void AddColumn(string header, string property, int weight, string? format = null)
    {
        var column = new DataGridViewTextBoxColumn
        {
            HeaderText = header,
            DataPropertyName = property,
            Name = property,
            ReadOnly = true,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            FillWeight = weight,
            MinimumWidth = UiTheme.Scaled(weight * 3 / 4)
        };
        if (format is not null)
            column.DefaultCellStyle.Format = format;
        _rows.Columns.Add(column);
    }

    /// <summary>
    /// Null when nothing is selected, including after the last group has been removed.
    /// </summary>
    private DuplicateGroup? SelectedGroup => (_groups.SelectedItem as GroupItem)?.Group;

    private void ShowSelectedGroup()
    {
        // Cleared first so that an empty selection leaves an empty grid.
        _candidates.Clear();
        var group = SelectedGroup;
        if (group is null)
        {
            _summary.Text = "";
            _explanation.Text = "";
            UpdateMergeButton();
            return;
        }

        var suggested = group.SuggestedSurvivor;
        foreach (var part in group.Parts)
            _candidates.Add(new CandidateRow(part, part.Id == suggested.Id));

        _summary.Text = $"{group.OwnerCode}   ·   {group.PartNumber}   ·   {group.TotalQuantity} item(s) in total";
        _explanation.Text = group.Reason switch
        {
            DuplicateReason.SpeltDifferently =>
                "The same part number written more than one way. Merging fixes the spelling as well as the quantity.",
            DuplicateReason.PossiblySameTool =>
                "Same model and holder with no serial to tell them apart. If they really are two tools, leave this alone.",
            _ =>
                "The same part in more than one place. Merge only if the stock is really in one place."
        };
        _rowBack = group.Reason switch
        {
            DuplicateReason.SpeltDifferently => SpeltDifferentlyBack,
            DuplicateReason.PossiblySameTool => ToolBack,
            _ => SeveralPlacesBack
        };
        // The rows were added while _rowBack still held the previous group's tint, so they are
        // repainted explicitly here.
        PaintRows();
        UpdateMergeButton();
    }

    private void PaintRows()
    {
        foreach (DataGridViewRow row in _rows.Rows)
            row.DefaultCellStyle.BackColor = _rowBack;
    }

    /// <summary>
    /// Zero ticks or more than one both disable merging.
    /// </summary>
    private void UpdateMergeButton() =>
        _merge.Enabled = _candidates.Count(c => c.Keep) == 1;

    private void MergeSelected()
    {
        var group = SelectedGroup;
        if (group is null)
            return;

        // Exactly one Keep is guaranteed by the button state, but be defensive.
        var survivor = _candidates.FirstOrDefault(c => c.Keep);
        if (survivor is null)
            return;

        // Every unticked row is folded into the survivor.
        var others = _candidates.Where(c => !c.Keep).Select(c => c.Part.Id).ToList();
        // A group showing a single row has nothing to fold.
        if (others.Count == 0)
            return;

        // Merging the same tool twice keeps one tool, so no summed quantity is quoted there.
        var effect = group.Reason == DuplicateReason.PossiblySameTool
            ? "The kept row stays one tool"
            : $"The kept row will hold {group.TotalQuantity} item(s)";

        // An empty location is shown as "no location" so the question does not end with a blank.
        if (MessageBox.Show(
                this,
                $"Fold {others.Count} row(s) into {survivor.PartNumber} at " +
                (survivor.Location.Length == 0 ? "no location" : survivor.Location) + "?\r\n\r\n" +
                $"{effect}, the history of every row is kept, any blank details on it are filled in " +
                "from the other rows, and the notes are joined.",
                "Merge duplicates",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        try
        {
            // MergeCount rises only after MergeParts returns without throwing.
            _repository.MergeParts(survivor.Part.Id, others);
            MergeCount++;
        }
        catch (Exception ex)
        {
            // Returning before the group is removed leaves it selected, so it can be retried or
            // skipped.
            MessageBox.Show("Could not merge:\r\n\r\n" + ex.Message, "Merge failed",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The group just resolved - drop it and move on.
        var index = _groups.SelectedIndex;
        // Removing the group at its own index keeps the neighbouring groups in order.
        _groups.Items.RemoveAt(index);
        // When the last group is resolved, the grid is emptied and the button disabled, because no
        // selection change will do it.
        if (_groups.Items.Count == 0)
        {
            _candidates.Clear();
            _summary.Text = "All done - nothing else looks duplicated.";
            _explanation.Text = "";
            UpdateMergeButton();
            return;
        }
        // Example: with three groups, merging index 2 leaves two and selects index 1; merging
        // index 0 selects index 0, which is the former second group.
        _groups.SelectedIndex = Math.Min(index, _groups.Items.Count - 1);
    }

    private void SelectNextGroup()
    {
        if (_groups.Items.Count == 0)
            return;
        // Example: with four groups, index 3 wraps to 0; with no selection (-1) the first group is
        // selected.
        _groups.SelectedIndex = (_groups.SelectedIndex + 1) % _groups.Items.Count;
    }

    /// <summary>
    /// Wraps a group for the ListBox, which displays items through ToString.
    /// </summary>
    private sealed class GroupItem
    {
        public GroupItem(DuplicateGroup group) => Group = group;
        public DuplicateGroup Group { get; }
        public override string ToString() =>
            $"{Group.OwnerCode}  {Group.PartNumber}  ({Group.Parts.Count} rows) - {Group.Describe()}";
    }

    private sealed class CandidateRow(Part part, bool keep)
    {
        /// <summary>
        /// Part is held to supply the ids passed to MergeParts; it is hidden from the grid's data
        /// binding.
        /// </summary>
        [Browsable(false)]
        public Part Part { get; } = part;
        public bool Keep { get; set; } = keep;
        public string Manufacturer => Part.Manufacturer;
        public string PartNumber => Part.ManufacturerPartNumber;
        public string Location => Part.Location;
        public string AssignedTo => Part.AssignedTo;
        public int Count => Part.Quantity;
        public string Description => Part.Description;
        /// <summary>
        /// The stored UTC time is converted to local time for display, then formatted by the
        /// column's date pattern.
        /// </summary>
        public DateTime Updated => Part.UpdatedUtc.ToLocalTime();
    }
}
