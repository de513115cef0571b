/*
 * Asks what to do when a part number is already counted at a location: replace the quantity, add
 * to it, or cancel. Everything is built in the constructor. Each button carries its own
 * DialogResult, so a click closes the modal form without any handler. After ShowDialog returns,
 * the caller reads Action, which turns that DialogResult into a DuplicateAction.
 */
using WarehouseInventory.Core.Models;

namespace WarehouseInventory.App;

/// <summary>
/// Shown when the manufacturer part number being entered is already
/// counted at that location, asking whether to replace its quantity or
/// add to it.
/// </summary>
public sealed class DuplicatePartDialog : Form
{
    public DuplicatePartDialog(Part existing, int enteredQuantity)
    {
        Text = "Part already counted here";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        AppIcon.Apply(this);
        MinimizeBox = false;
        MaximizeBox = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AutoScaleMode = AutoScaleMode.Font;
        Padding = new Padding(16);

        var message = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(UiTheme.Scaled(460), 0),
            Text = $"{existing.ManufacturerPartNumber} is already counted at {existing.Location} " +
                   $"for {existing.OwnerCode}, with {existing.Quantity} on hand.\r\n\r\n" +
                   $"You entered {enteredQuantity}.",
        };

        // Replace closes with Yes and Add with No, which Action maps back. For example, with 7 on
        // hand and 3 entered, the Add button reads "Add to it (7 + 3 = 10)".
        var replace = NewButton($"Replace quantity with {enteredQuantity}", DialogResult.Yes);
        var add = NewButton(
            $"Add to it  ({existing.Quantity} + {enteredQuantity} = {existing.Quantity + enteredQuantity})",
            DialogResult.No);
        var cancel = NewButton("Cancel", DialogResult.Cancel);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
        };
        buttons.Controls.AddRange(new Control[] { replace, add, cancel });

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 2,
        };
        table.Controls.Add(message, 0, 0);
        table.Controls.Add(buttons, 0, 1);
        Controls.Add(table);

        // Enter chooses Replace, and Escape gives Cancel.
        AcceptButton = replace;
        CancelButton = cancel;
    }

    /// <summary>
    /// Which outcome the dialog was closed with - Cancel if it was
    /// dismissed any way other than the Replace or Add buttons.
    /// </summary>
    public DuplicateAction Action => DialogResult switch
    {
        DialogResult.Yes => DuplicateAction.Replace,
        DialogResult.No => DuplicateAction.Add,
        _ => DuplicateAction.Cancel,
    };

    /// <summary>
    /// Setting DialogResult on the button is what closes the dialog with that result when the
    /// button is clicked.
    /// </summary>
    private Button NewButton(string text, DialogResult result) => new()
    {
        Text = text,
        DialogResult = result,
        AutoSize = true,
        Height = UiTheme.InputHeight,
        Margin = new Padding(4, 12, 4, 4),
        Padding = new Padding(10, 4, 10, 4),
    };
}
