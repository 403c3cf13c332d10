/*
 * Adds a PlaceholderText property to TextBox through a C# extension block, keeping the placeholder
 * as the first Label child of the box.
 */
namespace SanVPN.Windows;

// TextBox.PlaceholderText of newer WinForms, for net48: a muted label inside the box, shown while it is empty.
public static class TextBoxPlaceholder
{
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            // An empty result means no placeholder label has been added yet.
            get => box.Controls.OfType<Label>().FirstOrDefault()?.Text ?? string.Empty;
            set
            {
                var label = box.Controls.OfType<Label>().FirstOrDefault();
                // The label and its handlers are created only on the first set, so later sets
                // change the text without adding the handlers twice.
                if (label is null)
                {
                    label = new Label { AutoSize = true, Location = new Point(2, 1), ForeColor = Ui.Muted, Cursor = Cursors.IBeam };
                    // The label covers part of the box, so a click on it passes focus to the box.
                    label.Click += (_, _) => box.Focus();
                    box.TextChanged += (_, _) => label.Visible = box.TextLength == 0;
                    box.Controls.Add(label);
                }
                label.Text = value;
                label.Visible = box.TextLength == 0;
            }
        }
    }
}
