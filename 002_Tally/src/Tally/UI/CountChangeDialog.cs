/*
 * Turns an amount typed for one of three modes into a target quantity and shows what it would do
 * before anything is saved. Resolve does the arithmetic, and each edit runs Recalculate.
 * Recalculate refreshes the effect text, the whole-part total for a split part and the
 * large-change warning, then calls UpdateSaveButton. Save needs a readable amount, a tick when a
 * large change is flagged, and a reason when the settings demand one. Commit works out the target
 * again and fills NewQuantity, Delta and Reason for the caller, giving a default reason when none
 * was typed.
 */
using System.Collections.Generic;
using WarehouseInventory.Core.Models;
using WarehouseInventory.Core.Services;

namespace WarehouseInventory.App;

/// <summary>
/// One quantity change with its reason. Three ways in - take quantity
/// away, put it back, or set an exact number - and when this part
/// appears in more than one place it shows where they stand compared to
/// the minimum.
/// </summary>
public sealed class CountChangeDialog : Form
{
    private readonly Part _part;
    private readonly CountChangeMode _mode;
    private readonly AppSettings _settings;
    private readonly PartGroup? _group;

    /// <summary>
    /// Set only by Recalculate. It is cleared whenever the amount cannot be read, so a stale
    /// warning never blocks Save.
    /// </summary>
    private bool _needsConfirmation;
    private readonly Label _total = new() { AutoSize = true, ForeColor = Color.DimGray, Visible = false };
    private readonly TextBox _amount = new();
    private readonly Label _effect = new() { AutoSize = true };
    private readonly Label _warning = new()
    {
        AutoSize = true,
        ForeColor = Color.Firebrick,
        Visible = false,
    };
    private readonly CheckBox _confirmLarge = new()
    {
        Text = "Yes, that is correct",
        AutoSize = true,
        Visible = false,
    };
    private readonly ComboBox _reason = new() { DropDownStyle = ComboBoxStyle.DropDown };
    private readonly Label _reasonLabel = new()
    {
        Text = "Reason",
        AutoSize = true,
        Margin = new Padding(3, 8, 3, 0),
    };
    private readonly Button _save = new() { Text = "Save", AutoSize = true };

    public string Reason { get; private set; } = "";

    public CountChangeDialog(Part part, CountChangeMode mode, int? preset,
        AppSettings settings, IReadOnlyList<string> recentReasons,
        PartGroup? group = null)
    {
        _part = part;
        _mode = mode;
        _settings = settings;
        // The group is kept only when the part is split across places. Otherwise it is null, which
        // hides the whole-part total and uses the single-place "On hand now" label.
        _group = group is { IsSplit: true } ? group : null;

        Text = mode switch
        {
            CountChangeMode.TookOut => "Took out",
            CountChangeMode.PutBack => "Put back",
            _ => "Change quantity",
        };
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
        _amount.Font = UiTheme.EmphasisBoldFont;
        _amount.TextAlign = HorizontalAlignment.Center;
        // For taking out, start at the whole quantity.
        _amount.Text = (preset ?? (mode == CountChangeMode.TookOut ? part.Quantity : 1)).ToString();
        _amount.TextChanged += (_, _) => Recalculate();

        _effect.Font = UiTheme.EmphasisFont;

        _reason.Width = UiTheme.Scaled(320);
        foreach (var r in recentReasons) _reason.Items.Add(r);
        _reason.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        _reason.AutoCompleteSource = AutoCompleteSource.ListItems;
        // Only the label wording follows the setting here. The rule itself is enforced in
        // UpdateSaveButton.
        _reasonLabel.Text = settings.RequireNoteOnCountChange ? "Reason" : "Reason (optional)";
        _reason.TextChanged += (_, _) => UpdateSaveButton();

        // Ticking or unticking the confirmation can make Save usable or unusable, so it is checked
        // again.
        _confirmLarge.CheckedChanged += (_, _) => UpdateSaveButton();

        _save.MinimumSize = new Size(UiTheme.Scaled(110), UiTheme.InputHeight);
        _save.BackColor = UiTheme.Accent;
        _save.ForeColor = Color.White;
        _save.FlatStyle = FlatStyle.Flat;
        _save.Click += (_, _) => Commit();

        var cancel = new Button
        {
            Text = "Cancel",
            DialogResult = DialogResult.Cancel,
            AutoSize = true,
            MinimumSize = new Size(UiTheme.Scaled(110), UiTheme.InputHeight),
        };

        Controls.Add(BuildLayout(cancel));
        AcceptButton = _save;
        CancelButton = cancel;

        // Focusing and selecting the amount after the form appears lets the first keystroke
        // replace the preset.
        Shown += (_, _) =>
        {
            _amount.Focus();
            _amount.SelectAll();
            Recalculate();
        };
        // Runs once before the form is shown, so the effect text and Save's state already match
        // the preset.
        Recalculate();
    }

    /// <summary>The quantity this change results in.</summary>
    public int NewQuantity { get; private set; }

    /// <summary>
    /// Took some out, put some back, or set the count directly.
    /// </summary>
    public CountChangeMode Mode => _mode;

    /// <summary>
    /// How much the count changed by, signed - negative for a take,
    /// positive for a put-back, the plain difference for an exact set.
    /// </summary>
    public int Delta { get; private set; }

    private Control BuildLayout(Button cancel)
    {
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
        };

        var title = new Label
        {
            AutoSize = true,
            Font = UiTheme.BoldFont,
            Text = _part.DisplayName,
            MaximumSize = new Size(UiTheme.Scaled(420), 0),
        };
        var summary = new Label
        {
            AutoSize = true,
            ForeColor = Color.DimGray,
            Text = _part.AssignedTo.Length > 0
                ? _part.Location + "   ·   with " + _part.AssignedTo
                : (_part.Location.Length == 0 ? "No location recorded" : _part.Location),
        };

        var current = new Label
        {
            AutoSize = true,
            ForeColor = Color.DimGray,
            Margin = new Padding(3, 10, 3, 0),
            Text = _group is null
                ? "On hand now: " + UnitOfMeasure.Describe(_part.Quantity, _part.UnitOfMeasure)
                : $"On hand here: {UnitOfMeasure.Describe(_part.Quantity, _part.UnitOfMeasure)}" +
                  $"   ·   {_group.TotalQuantity} in total across {_group.Locations.Count} places",
        };

        var ask = new Label
        {
            AutoSize = true,
            Margin = new Padding(3, 10, 3, 0),
            Text = _mode switch
            {
                CountChangeMode.TookOut => "How many were taken out?",
                CountChangeMode.PutBack => "How many came back?",
                _ => "New quantity",
            },
        };

        // Fixed row indices: the amount and its effect share row 4 in two columns. Every other row
        // spans both columns.
        table.Controls.Add(title, 0, 0);
        table.SetColumnSpan(title, 2);
        table.Controls.Add(summary, 0, 1);
        table.SetColumnSpan(summary, 2);
        table.Controls.Add(current, 0, 2);
        table.SetColumnSpan(current, 2);
        table.Controls.Add(ask, 0, 3);
        table.Controls.Add(_amount, 0, 4);
        table.Controls.Add(_effect, 1, 4);
        table.Controls.Add(_total, 0, 5);
        table.SetColumnSpan(_total, 2);
        table.Controls.Add(_warning, 0, 6);
        table.SetColumnSpan(_warning, 2);
        table.Controls.Add(_confirmLarge, 0, 7);
        table.SetColumnSpan(_confirmLarge, 2);
        table.Controls.Add(_reasonLabel, 0, 8);
        table.SetColumnSpan(_reasonLabel, 2);
        table.Controls.Add(_reason, 0, 9);
        table.SetColumnSpan(_reason, 2);

        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(0, 12, 0, 0),
        };
        buttons.Controls.AddRange(new Control[] { _save, cancel });
        table.Controls.Add(buttons, 0, 10);
        table.SetColumnSpan(buttons, 2);

        return table;
    }

    /// <summary>
    /// Shows what the whole part would total across all its places after this change. It does
    /// nothing visible for a part that is not split.
    /// </summary>
    private void ShowWholePartTotal(int target)
    {
        if (_group is null)
        {
            _total.Visible = false;
            return;
        }

        // The rest of the group is unchanged, so swap this place's old
        // count for the new one to see what the whole part ends up as.
        var total = _group.TotalQuantity;
        // For example, a group total of 30 with 12 here and a target of 5 gives 30 - 12 + 5 = 23.
        // With a minimum of 25, the line turns red and mentions the minimum.
        var result = total - _part.Quantity + target;

        _total.Text = $"Total for this part: {total} → {result}" +
                      (_group.Minimum is { } minimum && result < minimum
                          ? $"   ·   below the minimum of {minimum}"
                          : "");
        _total.ForeColor = _group.Minimum is { } min && result < min
            ? Color.Firebrick
            : Color.DimGray;
        _total.Visible = true;
    }

    /// <summary>
    /// The quantity this change would leave, or null while the amount
    /// box does not hold a workable number.
    /// </summary>
    private int? Resolve()
    {
        // Blank text, non-numbers, out-of-range numbers and negative amounts all give null, which
        // shows "?" and disables Save.
        if (!int.TryParse(_amount.Text.Trim(), out var amount) || amount < 0) return null;

        // A take never goes below zero: 5 on hand with 8 taken gives 0. A put-back adds, so 5 plus
        // 3 gives 8. An exact set uses the amount as typed.
        return _mode switch
        {
            CountChangeMode.TookOut => Math.Max(0, _part.Quantity - amount),
            CountChangeMode.PutBack => _part.Quantity + amount,
            _ => amount,
        };
    }

    private void Recalculate()
    {
        // When the amount cannot be read, every derived display is hidden and any need for
        // confirmation is dropped.
        if (Resolve() is not { } target)
        {
            _effect.Text = "?";
            _effect.ForeColor = Color.Firebrick;
            _needsConfirmation = false;
            _total.Visible = _warning.Visible = _confirmLarge.Visible = false;
            UpdateSaveButton();
            return;
        }

        _effect.Text = CountChangePolicy.Describe(_part.Quantity, target);
        // Red for a drop, green for a rise, grey for no change.
        _effect.ForeColor = target < _part.Quantity
            ? Color.Firebrick
            : target > _part.Quantity ? Color.SeaGreen : Color.DimGray;

        ShowWholePartTotal(target);

        // An empty result means the change is not large. Any text becomes the warning and shows
        // the confirmation box.
        var warning = CountChangePolicy.ExplainLargeChange(
            _part.Quantity, target, _settings.LargeChangeUnits, _settings.LargeChangePercent);

        _needsConfirmation = warning.Length > 0;
        if (_needsConfirmation)
        {
            _warning.Text = warning;
            _warning.Visible = _confirmLarge.Visible = true;
        }
        else
        {
            _warning.Visible = _confirmLarge.Visible = false;
            // The tick is cleared when the warning goes away. Typing a large amount again then
            // needs a fresh tick rather than reusing the earlier one.
            _confirmLarge.Checked = false;
        }

        UpdateSaveButton();
    }

    private void UpdateSaveButton()
    {
        // All three must hold: a readable amount, a tick when one is needed, and a reason when the
        // settings require it.
        _save.Enabled = Resolve() is not null
                        && (!_needsConfirmation || _confirmLarge.Checked)
                        && (!_settings.RequireNoteOnCountChange || _reason.Text.Trim().Length > 0);
        _save.BackColor = _save.Enabled ? UiTheme.Accent : Color.FromArgb(184, 192, 200);
        _save.ForeColor = _save.Enabled ? Color.White : Color.FromArgb(96, 96, 96);
    }

    private void Commit()
    {
        // Works out the target again from the current text rather than relying on the button's
        // state. It sends focus to the checkbox if a needed tick is missing.
        if (Resolve() is not { } target) return;
        if (_needsConfirmation && !_confirmLarge.Checked)
        {
            _confirmLarge.Focus();
            return;
        }

        // NewQuantity is the clamped target, so Delta follows the clamp. Taking 8 from 5 records
        // NewQuantity 0 and Delta -5, not -8.
        NewQuantity = target;
        Reason = _reason.Text.Trim();

        // A put-back's target is the count plus the amount, so every mode's change is the same difference.
        Delta = target - _part.Quantity;

        // Without a reason given, record what happened in plain words.
        if (Reason.Length == 0)
        {
            // A default reason is used only when none was typed, so the recorded change always
            // carries a reason.
            Reason = _mode switch
            {
                CountChangeMode.TookOut => "Taken out",
                CountChangeMode.PutBack => "Put back",
                _ => "Quantity corrected",
            };
        }

        DialogResult = DialogResult.OK;
        Close();
    }
}
