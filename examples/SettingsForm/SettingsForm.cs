// Example: a settings form for the EAAP agent, read from and saved to the registry by MyConfig.Config.
using System;
using System.Windows.Forms;

namespace SettingsForm
{
    /// <summary>
    /// A window for editing the agent's settings; MyConfig.Config matches its input controls by
    /// their Name, and ConfigTests builds a form with the same names and GroupBox nesting.
    /// </summary>
    public class SettingsForm : Form
    {
        public SettingsForm()
        {
            Text = "EAAP settings";
            GroupBox group = new GroupBox { Text = "Agent", Left = 10, Top = 10, Width = 260, Height = 140 };
            group.Controls.Add(new Label { Text = "SMTP server:", Left = 10, Top = 25, Width = 80 });
            // The Name, not the label's caption, is the key Config uses: ConfigTests saves a
            // TextBox named SMTPServer and reads it back with Get("SMTPServer").
            group.Controls.Add(new TextBox { Name = "SMTPServer", Left = 95, Top = 22, Width = 150 });
            group.Controls.Add(new CheckBox { Name = "SendReport", Text = "Send report", Left = 10, Top = 55, Width = 200 });
            ComboBox reaction = new ComboBox { Name = "Reaction", Left = 10, Top = 90, Width = 235, DropDownStyle = ComboBoxStyle.DropDownList };
            reaction.Items.AddRange(new object[] { "Reject message", "Remove attachments" });
            // The constant is used directly as an item index, so the items must stay in the order
            // of the reaction values; ConfigTests saves index 1 and reads it back as
            // REACTION_REMOVE_ATTACH.
            reaction.SelectedIndex = MyConfig.Config.REACTION_REJECT;
            group.Controls.Add(reaction);

            Button save = new Button { Text = "Save", Left = 10, Top = 160 };
            // Each click saves every control of the form through a new Config; the bool that
            // SaveForm returns is ignored.
            save.Click += (sender, e) => new MyConfig.Config().SaveForm(Controls);
            Controls.Add(group);
            Controls.Add(save);
            // On load, stored values replace the defaults set above; where a stored reaction is
            // out of range, ConfigTests shows the index left as it was.
            Load += (sender, e) => new MyConfig.Config().ReadForm(Controls);
        }

        [STAThread]
        public static void Main()
        {
            Application.Run(new SettingsForm());
        }
    }
}
