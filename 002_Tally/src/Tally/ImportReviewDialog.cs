/*
 * Shows an import's change set as a grid of tickable rows, colours each row by its change kind,
 * and writes ticked changes through a reconciliation service only after the user confirms. The
 * constructor wraps each change in a ChangeRow inside a binding list that feeds the grid, fills
 * the header's counts and warnings, and lays out grid, footer and header. Tick box edits are
 * committed as soon as they are made. Apply counts the selected, applicable changes, asks for
 * confirmation, then hands the whole change list and source name to the service. On success the
 * dialog keeps the returned count and closes with OK; on failure it stays open.
 */
using System.ComponentModel;
using WarehouseInventory.Core.Data;
using WarehouseInventory.Core.Services;

namespace WarehouseInventory.App;

/// <summary>
/// Lets the warehouse worker review an import as plain language rows (green new, yellow changed,
/// grey missing) with a tick box each, before anything is written to the data file.
/// </summary>
public sealed class ImportReviewDialog : Form
{
	/// <summary>
	/// Row background colours keyed by change kind in ApplyRowColors; AttentionBack covers every
	/// kind not matched there.
	/// </summary>
	private static readonly Color NewBack = Color.FromArgb(226, 240, 217);
	private static readonly Color ChangedBack = Color.FromArgb(255, 235, 156);
	private static readonly Color MissingBack = Color.FromArgb(242, 242, 242);
	private static readonly Color AttentionBack = Color.FromArgb(255, 199, 206);

	private readonly ReconciliationService _reconciliation;
	private readonly ChangeSet _changeSet;
	private readonly string _sourceName;
	private readonly DataGridView _grid = new();
	/// <summary>
	/// Binding list that is the grid's data source, so changes made through it can be pushed to the
	/// grid with ResetBindings.
	/// </summary>
	private readonly BindingList<ChangeRow> _rows = new();
	private readonly Label _headline = new() { AutoSize = true, Font = UiTheme.BoldFont };
	private readonly Label _warnings = new()
	{
		AutoSize = true,
		ForeColor = Color.Firebrick,
		MaximumSize = new Size(UiTheme.Scaled(900), 0),
	};

	public ImportReviewDialog(IPartRepository repository, ChangeSet changeSet, string sourceName)
	{
		// The service is built here from the repository and is used only when Apply is confirmed.
		_reconciliation = new ReconciliationService(repository);
		_changeSet = changeSet;
		_sourceName = sourceName;

		Text = "Review changes - " + sourceName;
		StartPosition = FormStartPosition.CenterParent;
		AppIcon.Apply(this);
		AutoScaleMode = AutoScaleMode.Font;
		MinimumSize = new Size(UiTheme.Scaled(900), UiTheme.Scaled(520));
		Size = new Size(UiTheme.Scaled(1150), UiTheme.Scaled(680));

		BuildGrid();
		foreach (PartChange change in changeSet.Changes)
		{
			_rows.Add(new ChangeRow(change));
		}

		// Colours are reapplied after every binding pass, since a rebind can rebuild the rows and
		// drop their styles.
		_grid.DataBindingComplete += (_, _) => ApplyRowColors();

		_headline.Text =
			$"{changeSet.NewCount} new part(s)  ·  {changeSet.UpdatedCount} changed  ·  " +
			$"{changeSet.MissingCount} missing from the file  ·  {changeSet.UnchangedCount} unchanged";
		if (changeSet.Warnings.Count > 0)
		{
			// At most six warnings are shown, then a count of the rest; nine warnings give six
			// lines plus "(+3 more)".
			_warnings.Text = string.Join("\r\n", changeSet.Warnings.Take(6)) +
				(changeSet.Warnings.Count > 6 ? $"\r\n(+{changeSet.Warnings.Count - 6} more)" : "");
		}

		// The Fill grid is added first, so docking lays it out last and it takes the space left
		// between footer and header.
		Controls.Add(_grid);
		Controls.Add(BuildFooter());
		Controls.Add(BuildHeader());
	}

	/// <summary>The number of individual changes that were applied (valid after OK).</summary>
	public int AppliedCount { get; private set; }

	private Control BuildHeader()
	{
		Panel panel = new()
		{
			Dock = DockStyle.Top,
			AutoSize = true,
			Padding = new Padding(10, 8, 10, 8),
			BackColor = UiTheme.PanelBack,
		};

		TableLayoutPanel rows = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
		rows.Controls.Add(new Label
		{
			Text = "Nothing is written until you press Apply. Parts missing from the file are only listed " +
				   "- they are never deleted.",
			AutoSize = true,
			ForeColor = Color.DimGray,
		});
		rows.Controls.Add(_headline);
		rows.Controls.Add(_warnings);

		panel.Controls.Add(rows);
		return panel;
	}

	private Control BuildFooter()
	{
		Panel panel = new() { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(10, 8, 10, 8) };

		Button tickAll = NewButton("Tick all");
		tickAll.Click += (_, _) => SetAll(true);
		Button untickAll = NewButton("Untick all");
		untickAll.Click += (_, _) => SetAll(false);
		Button apply = NewButton("Apply ticked changes");
		apply.BackColor = UiTheme.Accent;
		apply.ForeColor = Color.White;
		apply.FlatStyle = FlatStyle.Flat;
		apply.Click += (_, _) => ApplyChanges();
		Button cancel = NewButton("Cancel");
		// Together with CancelButton below, Escape or Cancel closes the dialog with Cancel; Apply
		// has no DialogResult, so it closes only through ApplyChanges.
		cancel.DialogResult = DialogResult.Cancel;

		FlowLayoutPanel buttons = new() { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
		buttons.Controls.AddRange(new Control[] { apply, cancel, tickAll, untickAll });
		panel.Controls.Add(buttons);

		CancelButton = cancel;
		return panel;
	}

	private void BuildGrid()
	{
		_grid.Dock = DockStyle.Fill;
		_grid.AutoGenerateColumns = false;
		_grid.AllowUserToAddRows = false;
		_grid.AllowUserToDeleteRows = false;
		_grid.AllowUserToResizeRows = false;
		_grid.RowHeadersVisible = false;
		_grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
		_grid.BackgroundColor = Color.White;
		_grid.BorderStyle = BorderStyle.None;
		_grid.RowTemplate.Height = UiTheme.GridRowHeight;
		_grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
		_grid.ColumnHeadersDefaultCellStyle.Font = UiTheme.BoldFont;
		_grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
		_grid.DataSource = _rows;

		_grid.Columns.Add(new DataGridViewCheckBoxColumn
		{
			HeaderText = "Apply",
			DataPropertyName = nameof(ChangeRow.Apply),
			Name = nameof(ChangeRow.Apply),
			AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
			FillWeight = 50,
			MinimumWidth = UiTheme.Scaled(50),
		});
		AddTextColumn("Change", nameof(ChangeRow.Kind), 130);
		AddTextColumn("Owner", nameof(ChangeRow.Owner), 70);
		AddTextColumn("Manufacturer Part #", nameof(ChangeRow.PartNumber), 180);
		AddTextColumn("Location", nameof(ChangeRow.Location), 110);
		AddTextColumn("What changed", nameof(ChangeRow.Summary), 380);
		AddTextColumn("Sheet row", nameof(ChangeRow.Source), 100);

		// A check box edit normally stays pending until the cell loses focus; committing on the
		// dirty event makes a tick take effect at once.
		_grid.CurrentCellDirtyStateChanged += (_, _) =>
		{
			if (_grid.IsCurrentCellDirty)
			{
				_grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
			}
		};
		_grid.CellValueChanged += (_, e) =>
		{
			if (e.RowIndex >= 0)
			{
				// Repaints just the edited row after a value change.
				_grid.InvalidateRow(e.RowIndex);
			}
		};
	}

	private void AddTextColumn(string header, string property, int weight)
	{
		_grid.Columns.Add(new DataGridViewTextBoxColumn
		{
			HeaderText = header,
			DataPropertyName = property,
			Name = property,
			ReadOnly = true,
			AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
			FillWeight = weight,
			MinimumWidth = UiTheme.Scaled(weight * 3 / 4),
		});
	}

	private void ApplyRowColors()
	{
		foreach (DataGridViewRow row in _grid.Rows)
		{
			// Skips any grid row that has no ChangeRow bound to it.
			if (row.DataBoundItem is not ChangeRow changeRow)
			{
				continue;
			}

			DataGridViewCellStyle style = row.DefaultCellStyle;
			style.BackColor = changeRow.Change.Kind switch
			{
				ChangeKind.NewPart => NewBack,
				ChangeKind.Updated => ChangedBack,
				ChangeKind.MissingFromFile => MissingBack,
				_ => AttentionBack,
			};

			// Rows that cannot be applied cannot be ticked either.
			if (!changeRow.Change.CanApply)
			{
				// Cells[0] is the Apply check box column, because BuildGrid adds it before the
				// text columns.
				row.Cells[0].ReadOnly = true;
			}
		}
	}

	private void SetAll(bool selected)
	{
		foreach (ChangeRow row in _rows)
		{
			row.Apply = selected;
		}

		// The rows are changed in code rather than through the grid, so ResetBindings makes the
		// grid read them again; colours are then reapplied.
		_rows.ResetBindings();
		ApplyRowColors();
	}

	private void ApplyChanges()
	{
		// The count comes from the change set itself, not from the grid rows, and leaves out
		// changes that cannot be applied.
		int ticked = _changeSet.Changes.Count(c => c.Selected && c.CanApply);
		if (ticked == 0)
		{
			MessageBox.Show("Nothing is ticked, so there is nothing to apply.", "Import", MessageBoxButtons.OK, MessageBoxIcon.Information);
			return;
		}

		DialogResult confirm = MessageBox.Show(
			$"Apply {ticked} change(s) from {_sourceName}?\r\n\r\n" +
			"Quantity changes are recorded in the history.",
			"Apply changes",
			MessageBoxButtons.YesNo,
			MessageBoxIcon.Question);
		if (confirm != DialogResult.Yes)
		{
			return;
		}

		try
		{
			// Passes every change, not just ticked ones, along with the source name; AppliedCount
			// keeps the number the service returns.
			AppliedCount = _reconciliation.Apply(_changeSet.Changes, _sourceName);
		}
		catch (Exception ex)
		{
			// On failure the dialog stays open with DialogResult unset, so the user can retry or
			// cancel.
			MessageBox.Show("Could not apply the changes:\n\n" + ex.Message, "Import failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return;
		}

		// Setting OK before Close tells the caller that AppliedCount now holds a valid number.
		DialogResult = DialogResult.OK;
		Close();
	}

	/// <summary>
	/// Shared button style, with a scaled minimum size so short captions still get a usable width.
	/// </summary>
	private static Button NewButton(string text) => new()
	{
		Text = text,
		AutoSize = true,
		MinimumSize = new Size(UiTheme.Scaled(110), UiTheme.InputHeight),
		Padding = new Padding(10, 4, 10, 4),
		Margin = new Padding(4),
	};
}
