/*
 * Dialog that turns the Desktop, Send To and Start Menu shortcuts and the per-user .pod file
 * association on or off, handing all real work to ShellIntegration. Each checkbox click runs a
 * toggle method that calls ShellIntegration, reports any exception in a message box, and then
 * calls Refresh. Refresh rereads the state from ShellIntegration and resets every checkbox and
 * path label, so the boxes show what ShellIntegration reports rather than what was clicked.
 */
namespace CPod.App;

/// <summary>
/// Shortcuts and file-association management.
/// </summary>
public sealed class IntegrationForm : Form
{
	/// <summary>
	/// Assigned in BuildUi, not at declaration, and read by Refresh, so BuildUi has to run first.
	/// </summary>
	private CheckBox _associate;
	private Label _associatePath;
	/// <summary>
	/// One entry per shortcut row, added by AddShortcutRow; Refresh walks it to resync each
	/// checkbox and its path label.
	/// </summary>
	private readonly List<(ShortcutTarget Target, CheckBox Box, Label Path)> _rows = [];

	public IntegrationForm()
	{
		Text = "Windows Integration";
		ClientSize = new Size(620, 400);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		StartPosition = FormStartPosition.CenterParent;
		MinimizeBox = false;
		MaximizeBox = false;
		BuildUi();
		// Refresh reads _rows and _associate, so it must follow BuildUi; it sets the initial check
		// states.
		Refresh();
	}

	private void BuildUi()
	{
		var layout = new TableLayoutPanel
		{
			Dock = DockStyle.Fill,
			ColumnCount = 1,
			Padding = new Padding(14)
		};
		layout.AutoScroll = true;

		layout.Controls.Add(new Label
		{
			Text = "Shortcuts",
			Font = new Font(Font, FontStyle.Bold),
			AutoSize = true,
			Margin = new Padding(0, 0, 0, 6)
		});

		AddShortcutRow(layout, ShortcutTarget.Desktop, "Desktop shortcut");
		AddShortcutRow(layout, ShortcutTarget.SendTo, "Send To menu — right-click a .pod and send it here");
		AddShortcutRow(layout, ShortcutTarget.StartMenuPrograms, "Start Menu entry");

		layout.Controls.Add(new Label
		{
			Text = "File association",
			Font = new Font(Font, FontStyle.Bold),
			AutoSize = true,
			Margin = new Padding(0, 18, 0, 6)
		});

		_associate = new CheckBox
		{
			Text = "Open .pod files with this program",
			AutoSize = true,
			Margin = new Padding(0, 0, 0, 2)
		};
		// Click is used because Refresh sets Checked in code, which does not raise Click; handling
		// CheckedChanged instead would re-run the toggle on every refresh.
		_associate.Click += (_, _) => ToggleAssociation();
		layout.Controls.Add(_associate);

		_associatePath = new Label
		{
			AutoSize = true,
			ForeColor = SystemColors.GrayText,
			Margin = new Padding(20, 0, 0, 0)
		};
		layout.Controls.Add(_associatePath);

		layout.Controls.Add(new Label
		{
			Text = "Per-user only (HKCU). No elevation needed, and it won't change the association\n" +
				   "for other accounts on this machine. Unticking restores whatever was there before,\n" +
				   "and it will only clear the entry if it still points at this program.",
			AutoSize = true,
			ForeColor = SystemColors.GrayText,
			Margin = new Padding(20, 6, 0, 0)
		});

		var footer = new Label
		{
			Text = $"Target: {ShellIntegration.ExecutablePath}",
			AutoSize = true,
			ForeColor = SystemColors.GrayText,
			Margin = new Padding(0, 20, 0, 0)
		};
		layout.Controls.Add(footer);

		var close = new Button { Text = "Close", Dock = DockStyle.Bottom, Height = 34 };
		close.Click += (_, _) => Close();

		Controls.Add(layout);
		Controls.Add(close);
	}

	private void AddShortcutRow(TableLayoutPanel layout, ShortcutTarget target, string label)
	{
		var box = new CheckBox
		{
			Text = label,
			AutoSize = true,
			Margin = new Padding(0, 0, 0, 2)
		};
		var path = new Label
		{
			AutoSize = true,
			ForeColor = SystemColors.GrayText,
			Margin = new Padding(20, 0, 0, 10)
		};
		// The lambda captures this row's target and box, so each checkbox toggles only its own
		// shortcut.
		box.Click += (_, _) => ToggleShortcut(target, box);

		layout.Controls.Add(box);
		layout.Controls.Add(path);
		_rows.Add((target, box, path));
	}

	private void ToggleShortcut(ShortcutTarget target, CheckBox box)
	{
		try
		{
			if (box.Checked)
			{
				// The click has already ticked the box; a shortcut that points elsewhere needs
				// consent before it is overwritten.
				if (ShellIntegration.ShortcutBelongsToSomethingElse(target))
				{
					var existing = ShellIntegration.ExistingShortcutTarget(target);
					var answer = MessageBox.Show(this,
						$"A shortcut already exists at:\n{ShellIntegration.ShortcutPath(target)}\n\n" +
						$"It points at:\n{existing}\n\n" +
						"That is most likely the original C-POD. Replace it with a shortcut to this build?",
						"Shortcut already exists",
						MessageBoxButtons.YesNo,
						MessageBoxIcon.Warning);
					if (answer != DialogResult.Yes)
					{
						// A declined replace leaves the foreign shortcut, so Refresh shows the box
						// unticked again; the finally block still runs after this return.
						Refresh();
						return;
					}
				}

				ShellIntegration.CreateShortcut(target);
			}
			else
			{
				ShellIntegration.RemoveShortcut(target);
			}
		}
		catch (Exception ex)
		{
			// After a failure, the Refresh in finally puts the checkbox back to the real state.
			MessageBox.Show(this, ex.Message, "Could not update shortcut", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
		finally
		{
			Refresh();
		}
	}

	private void ToggleAssociation()
	{
		try
		{
			if (_associate.Checked)
				ShellIntegration.Associate();
			else
				ShellIntegration.RemoveAssociation();
		}
		catch (Exception ex)
		{
			MessageBox.Show(this, ex.Message, "Could not update file association", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
		finally
		{
			Refresh();
		}
	}

	public override void Refresh()
	{
		foreach (var (target, box, path) in _rows)
		{
			var exists = ShellIntegration.ShortcutExists(target);
			// Ownership is only checked when a shortcut exists. For example, an existing shortcut
			// pointing at another program gives exists=true and foreign=true: the box is unticked
			// and the label turns orange, naming the occupant.
			var foreign = exists && ShellIntegration.ShortcutBelongsToSomethingElse(target);
			box.Checked = exists && !foreign;
			path.Text = foreign
				? $"{ShellIntegration.ShortcutPath(target)}\n    ⚠ occupied by {ShellIntegration.ExistingShortcutTarget(target)}"
				: ShellIntegration.ShortcutPath(target);
			path.ForeColor = foreign ? Color.DarkOrange : SystemColors.GrayText;
		}

		// The association checkbox follows whatever IsAssociated reports, not the user's last
		// click.
		var associated = ShellIntegration.IsAssociated();
		_associate.Checked = associated;
		_associatePath.Text = associated
			? @"HKCU\Software\Classes\.pod → CPod.Archive"
			: "(not associated)";

		// The base call repaints the form after the labels change.
		base.Refresh();
	}
}
