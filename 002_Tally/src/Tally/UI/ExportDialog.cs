/*
 * A fixed-size modal form: the owners in a ticked list, the sheet layout as two radio buttons and
 * three extras as check boxes, each preset from the saved settings. Export closes it with OK only
 * when at least one owner is ticked, and Cancel closes it with Cancel. Afterwards the caller reads
 * Options and OwnerCodes. The form never writes the choices back to the settings itself.
 */
using WarehouseInventory.Core.Models;
using WarehouseInventory.Core.Services;

namespace WarehouseInventory.App;

/// <summary>
/// What goes into an export workbook: which owners, one sheet each or one for all, and the
/// reorder and history sheets. Starts from the choices made last time.
/// </summary>
public sealed class ExportDialog : Form
{
    private readonly CheckedListBox _owners = new() { CheckOnClick = true };
    private readonly RadioButton _perOwner = new() { Text = "One sheet per owner", AutoSize = true };
    private readonly RadioButton _single = new() { Text = "All owners on one sheet", AutoSize = true };
    private readonly CheckBox _reorder = new() { Text = "Reorder sheet - parts at or below their minimum", AutoSize = true };
    private readonly CheckBox _history = new() { Text = "History sheet - the count changes", AutoSize = true };
    private readonly CheckBox _colors = new() { Text = "Colour the rows by status", AutoSize = true };

    public ExportDialog(IReadOnlyList<Owner> owners, AppSettings settings)
    {
        Text = "Export to Excel";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        AppIcon.Apply(this);
        MinimizeBox = false;
        MaximizeBox = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AutoScaleMode = AutoScaleMode.Font;
        Padding = new Padding(16);

        // Scaled sizes the list for the chosen text size: at the normal 9.75 point 320 stays 320,
        // while at 13 point it becomes 427.
        _owners.Width = UiTheme.Scaled(320);
        _owners.Height = UiTheme.Scaled(140);
        // Each Owner object is itself the list item, ticked at the start, so a new dialog covers
        // every owner until some are unticked; the casts to Owner in OwnerCodes and Options depend
        // on this.
        foreach (var owner in owners) _owners.Items.Add(owner, true);

        // Any saved layout other than OneSheetPerOwner selects the single-sheet button, so exactly
        // one of the two starts checked.
        _perOwner.Checked = settings.LastExportLayout == SheetLayout.OneSheetPerOwner;
        _single.Checked = !_perOwner.Checked;
        _reorder.Checked = settings.LastExportIncludeReorder;
        _history.Checked = settings.LastExportIncludeHistory;
        _colors.Checked = settings.LastExportColorCoding;

        var export = new Button
        {
            Text = "Export…",
            AutoSize = true,
            MinimumSize = new Size(UiTheme.Scaled(110), UiTheme.InputHeight),
            BackColor = UiTheme.Accent,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
        };
        // Export has no DialogResult of its own, so the form stays open unless this handler sets
        // one after the check.
        export.Click += (_, _) =>
        {
            if (_owners.CheckedItems.Count == 0)
            {
                MessageBox.Show(this, "Tick at least one owner to export.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Setting DialogResult closes the modal form; Enter reaches this handler too, because
            // Export is the AcceptButton.
            DialogResult = DialogResult.OK;
        };
        // Its DialogResult closes the form directly, and as the CancelButton it also answers
        // Escape.
        var cancel = new Button
        {
            Text = "Cancel",
            DialogResult = DialogResult.Cancel,
            AutoSize = true,
            MinimumSize = new Size(UiTheme.Scaled(110), UiTheme.InputHeight),
        };

        var stack = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1 };
        stack.Controls.Add(new Label { Text = "Owners", AutoSize = true, Font = UiTheme.BoldFont });
        stack.Controls.Add(_owners);
        stack.Controls.Add(new Label { Text = "Layout", AutoSize = true, Font = UiTheme.BoldFont, Margin = new Padding(3, 10, 3, 2) });
        stack.Controls.Add(_perOwner);
        stack.Controls.Add(_single);
        stack.Controls.Add(new Label { Text = "Also", AutoSize = true, Font = UiTheme.BoldFont, Margin = new Padding(3, 10, 3, 2) });
        stack.Controls.Add(_reorder);
        stack.Controls.Add(_history);
        stack.Controls.Add(_colors);
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 14, 0, 0) };
        buttons.Controls.AddRange([export, cancel]);
        stack.Controls.Add(buttons);

        Controls.Add(stack);
        AcceptButton = export;
        CancelButton = cancel;
    }

    /// <summary>
    /// Compares counts, so ticking every owner gives empty lists in both OwnerCodes and Options:
    /// with 4 owners and all 4 ticked OwnerIds is empty, while with 3 ticked it holds those 3 ids.
    /// </summary>
    private bool AllOwners => _owners.CheckedItems.Count == _owners.Items.Count;

    /// <summary>The codes of the chosen owners, or none when every owner is chosen.</summary>
    public IReadOnlyList<string> OwnerCodes =>
        AllOwners ? [] : _owners.CheckedItems.Cast<Owner>().Select(o => o.Code).ToList();

    /// <summary>The choices, without a file yet. No owner named means every owner.</summary>
    public ExportOptions Options => new()
    {
        OwnerIds = AllOwners ? [] : _owners.CheckedItems.Cast<Owner>().Select(o => o.Id).ToList(),
        Layout = _perOwner.Checked ? SheetLayout.OneSheetPerOwner : SheetLayout.SingleSheet,
        IncludeReorderSheet = _reorder.Checked,
        IncludeHistorySheet = _history.Checked,
        ColorCodeRows = _colors.Checked,
    };
}
