/*
 * Collects who a tool should go to next and an optional note, for the caller to read from Holder
 * and Note once the dialog closes with OK. The holder box starts with the current holder, and
 * UpdateSaveButton enables Save only once the trimmed name differs, ignoring case, from that
 * holder. Save and "Back in the crib" both end in Commit. The crib button empties the holder
 * first, so an empty Holder means the tool goes back to the crib.
 */
using System.Collections.Generic;
using WarehouseInventory.Core.Models;

namespace WarehouseInventory.App;

/// <summary>
/// Who a tool is with, and an optional note about the move - or putting
/// it back in the crib.
/// </summary>
public sealed class AssignToolDialog : Form
{
    /// <summary>
    /// The tool being moved. Its AssignedTo is both the starting text of the holder box and the
    /// value UpdateSaveButton compares against.
    /// </summary>
    private readonly Part _tool;
    private readonly ComboBox _holder = new() { DropDownStyle = ComboBoxStyle.DropDown };
    private readonly ComboBox _note = new() { DropDownStyle = ComboBoxStyle.DropDown };
    private readonly Button _save = new() { Text = "Save", AutoSize = true };

    /// <summary>
    /// Set only by Commit, trimmed. An empty string means nobody holds the tool.
    /// </summary>
    public string Holder { get; private set; } = "";
    public string Note { get; private set; } = "";

    public AssignToolDialog(Part tool, IReadOnlyList<string> people,
        IReadOnlyList<string> recentNotes)
    {
        _tool = tool;
        // The title depends on whether someone holds the tool now: a non-empty AssignedTo means it
        // is being handed from one person to another.
        Text = tool.AssignedTo.Length > 0
            ? "Hand the tool over"
            : "Assign the tool";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        AppIcon.Apply(this);
        MinimizeBox = false;
        MaximizeBox = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AutoScaleMode = AutoScaleMode.Font;
        Padding = new Padding(16);

        _holder.Width = UiTheme.Scaled(280);
        _holder.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        _holder.AutoCompleteSource = AutoCompleteSource.ListItems;
        foreach (var p in people) _holder.Items.Add(p);
        // Starting with the current holder leaves Save disabled until the name actually changes.
        // The call at the end of the constructor applies that.
        _holder.Text = tool.AssignedTo;
        _holder.TextChanged += (_, _) => UpdateSaveButton();

        _note.Width = UiTheme.Scaled(280);
        _note.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        _note.AutoCompleteSource = AutoCompleteSource.ListItems;
        foreach (var n in recentNotes) _note.Items.Add(n);

        _save.MinimumSize = new Size(UiTheme.Scaled(110), UiTheme.InputHeight);
        _save.BackColor = UiTheme.Accent;
        _save.ForeColor = Color.White;
        _save.FlatStyle = FlatStyle.Flat;
        _save.Click += (_, _) => Commit();

        var crib = new Button
        {
            Text = "Back in the crib",
            AutoSize = true,
            MinimumSize = new Size(UiTheme.Scaled(140), UiTheme.InputHeight),
        };
        // Clears the holder and commits straight away without going through Save, so it works even
        // while Save is disabled.
        crib.Click += (_, _) =>
        {
            _holder.Text = "";
            Commit();
        };

        var cancel = new Button
        {
            Text = "Cancel",
            DialogResult = DialogResult.Cancel,
            AutoSize = true,
            MinimumSize = new Size(UiTheme.Scaled(110), UiTheme.InputHeight),
        };

        Controls.Add(BuildLayout(crib, cancel));
        AcceptButton = _save;
        CancelButton = cancel;

        // Focus waits until Shown because the box can only take focus once the form is visible.
        // SelectAll lets typing replace the prefilled name.
        Shown += (_, _) =>
        {
            _holder.Focus();
            _holder.SelectAll();
        };
        UpdateSaveButton();
    }

    private Control BuildLayout(Button handBack, Button cancel)
    {
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
        };

        table.Controls.Add(new Label
        {
            Text = _tool.DisplayName,
            Font = UiTheme.BoldFont,
            AutoSize = true,
            MaximumSize = new Size(UiTheme.Scaled(400), 0),
        });
        // The tag is added after the description only when the tool has one.
        table.Controls.Add(new Label
        {
            AutoSize = true,
            ForeColor = Color.DimGray,
            Text = _tool.ToolTag.Length > 0 ? _tool.Description + "   ·   " + _tool.ToolTag : _tool.Description,
            MaximumSize = new Size(UiTheme.Scaled(400), 0),
        });
        table.Controls.Add(new Label
        {
            AutoSize = true,
            ForeColor = Color.DimGray,
            Margin = new Padding(3, 10, 3, 0),
            Text = _tool.AssignedTo.Length > 0
                ? "Currently with " + _tool.AssignedTo
                : "Currently in the crib - nobody has it",
        });

        table.Controls.Add(new Label
        {
            Text = "Hand it to",
            AutoSize = true,
            Margin = new Padding(3, 12, 3, 2),
        });
        table.Controls.Add(_holder);

        table.Controls.Add(new Label
        {
            Text = "Note (optional)",
            AutoSize = true,
            Margin = new Padding(3, 10, 3, 2),
        });
        table.Controls.Add(_note);

        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(0, 14, 0, 0),
        };
        // Save comes first, then the crib button, then Cancel.
        buttons.Controls.AddRange(new Control[] { _save, handBack, cancel });
        table.Controls.Add(buttons);

        return table;
    }

    /// <summary>
    /// The comparison trims and ignores case. For example, a tool with "Sam" and a typed " sam "
    /// count as unchanged, so Save stays off. Save's colours change with Enabled, so a disabled
    /// Save looks grey rather than accent-coloured.
    /// </summary>
    private void UpdateSaveButton()
    {
        var changed = !string.Equals(
            _holder.Text.Trim(), _tool.AssignedTo.Trim(), StringComparison.OrdinalIgnoreCase);
        _save.Enabled = changed;
        _save.BackColor = changed ? UiTheme.Accent : Color.FromArgb(184, 192, 200);
        _save.ForeColor = changed ? Color.White : Color.FromArgb(96, 96, 96);
    }

    /// <summary>
    /// Both values are trimmed before the caller sees them. Setting DialogResult to OK before Close
    /// is what tells the caller to apply the change.
    /// </summary>
    private void Commit()
    {
        Holder = _holder.Text.Trim();
        Note = _note.Text.Trim();
        DialogResult = DialogResult.OK;
        Close();
    }
}
