/*
 * Shows a read-only grid of one part's count history, loaded once from the repository when the
 * form is built and capped at 500 entries. Each history entry is wrapped in a display row that
 * converts its UTC time to local time and formats the quantity change with a sign. The grid binds
 * to those rows by property name and, once binding finishes, colours each Change cell by the sign
 * of its delta. A header states the part's current location and quantity, and a single Close
 * button handles both Enter and Escape.
 */
using WarehouseInventory.Core.Data;
using WarehouseInventory.Core.Models;

namespace WarehouseInventory.App;

/// <summary>Shows the recent count history for one part: what was changed, from what to what,
/// when, and why.</summary>
public sealed class PartHistoryDialog : Form
{
    public PartHistoryDialog(IPartRepository repository, Part part)
    {
        Text = "History - " + part.DisplayName;
        StartPosition = FormStartPosition.CenterParent;
        AppIcon.Apply(this);
        AutoScaleMode = AutoScaleMode.Font;
        MinimumSize = new(UiTheme.Scaled(620), UiTheme.Scaled(380));
        Size = new(UiTheme.Scaled(760), UiTheme.Scaled(460));

        // The history is read only here, so the window does not update while it stays open.
        IReadOnlyList<CountHistoryEntry> history = repository.GetHistoryForPart(part.Id, 500);

        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AutoGenerateColumns = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            ReadOnly = true,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
        };
        grid.RowTemplate.Height = UiTheme.GridRowHeight;
        grid.ColumnHeadersDefaultCellStyle.Font = UiTheme.BoldFont;
        // AddColumn also sets each column's Name to the property name, which lets the colouring
        // handler below find the Change cell by nameof.
        AddColumn(grid, "When", nameof(HistoryRow.When), 130, "yyyy-MM-dd HH:mm");
        AddColumn(grid, "From", nameof(HistoryRow.From), 55);
        AddColumn(grid, "To", nameof(HistoryRow.To), 55);
        AddColumn(grid, "Change", nameof(HistoryRow.Change), 65);
        AddColumn(grid, "Reason", nameof(HistoryRow.Reason), 320);
        grid.DataSource = history.Select(e => new HistoryRow(e)).ToList();
        // Rows exist only once binding is done, so the colours are set here: a delta of -3 gives
        // red, +2 gives green and 0 gives grey.
        grid.DataBindingComplete += (_, _) =>
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.DataBoundItem is not HistoryRow entry)
                    continue;
                row.Cells[nameof(HistoryRow.Change)].Style.ForeColor = entry.Delta < 0
                    ? Color.Firebrick
                    : entry.Delta > 0
                        ? Color.SeaGreen
                        : Color.DimGray;
            }
        };

        var header = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new(10, 8, 10, 8),
            Text = $"{part.DisplayName}   ·   {(part.Location.Length == 0 ? "no location" : part.Location)}   ·   {part.Quantity} on hand now",
            Font = UiTheme.BoldFont,
        };

        var close = new Button
        {
            Text = "Close",
            DialogResult = DialogResult.OK,
            AutoSize = true,
            MinimumSize = new(UiTheme.Scaled(110), UiTheme.InputHeight),
            Margin = new(10, 6, 10, 6),
        };
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = new(6),
        };
        buttons.Controls.Add(close);

        // The grid is added first so its Fill docking takes only the space left after the
        // later-added bottom buttons and top header dock.
        Controls.Add(grid);
        Controls.Add(buttons);
        Controls.Add(header);
        AcceptButton = close;
        CancelButton = close;
    }

    private static void AddColumn(DataGridView grid, string header, string property, int weight, string? format = null)
    {
        var column = new DataGridViewTextBoxColumn
        {
            HeaderText = header,
            DataPropertyName = property,
            Name = property,
            ReadOnly = true,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            FillWeight = weight,
            MinimumWidth = UiTheme.Scaled(weight * 3 / 4),
        };
        if (format is not null)
            column.DefaultCellStyle.Format = format;
        grid.Columns.Add(column);
    }

    /// <summary>Display row with UTC timestamps converted to local time for readability.</summary>
    private sealed class HistoryRow(CountHistoryEntry entry)
    {
        public DateTime When => entry.ChangedUtc.ToLocalTime();
        public int From => entry.PreviousQuantity;
        public int To => entry.NewQuantity;
        /// <summary>
        /// A negative delta already prints its own minus sign, so only positive values need a plus
        /// added: 5 becomes "+5" and 0 stays "0".
        /// </summary>
        public string Change => entry.Delta > 0 ? $"+{entry.Delta}" : entry.Delta.ToString();
        public string Reason => entry.Note;
        public int Delta => entry.Delta;
    }
}
