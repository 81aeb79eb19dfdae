/*
 * Tests MyConfig.Config against the registry. A form built like the SettingsForm example is saved
 * with SaveForm and read back with ReadForm into a blank one, and typed Get calls and _GetFullList
 * are checked against values written with AgentTests.SetValues. Dispose deletes the key after each
 * test.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace EAAP.Tests
{
    public class ConfigTests : IDisposable
    {
        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(MyConfig.Config.REGISTRY_KEY, false);
        }

        /// <summary>
        /// Uses the example's control names and GroupBox nesting, so ReadForm and SaveForm must
        /// find controls inside child containers. The reaction must be 0 or 1, or setting
        /// SelectedIndex throws.
        /// </summary>
        private static Form SettingsForm(string server, bool sendReport, int reaction)
        {
            ComboBox reactions = new ComboBox { Name = "Reaction" };
            reactions.Items.AddRange(new object[] { "Reject message", "Remove attachments" });
            reactions.SelectedIndex = reaction;
            GroupBox group = new GroupBox();
            group.Controls.Add(new TextBox { Name = "SMTPServer", Text = server });
            group.Controls.Add(new CheckBox { Name = "SendReport", Checked = sendReport });
            group.Controls.Add(reactions);
            Form form = new Form();
            form.Controls.Add(group);
            return form;
        }

        [Fact]
        public void SavedFormIsReadBackAndByGet()
        {
            Assert.True(new MyConfig.Config().SaveForm(SettingsForm("mail.example.com", true, 1).Controls));

            Form form = SettingsForm("", false, 0);
            new MyConfig.Config().ReadForm(form.Controls);
            // The controls sit in the group, Controls[0], and are found by their Name through the
            // collection's string indexer.
            Control.ControlCollection controls = form.Controls[0].Controls;
            Assert.Equal("mail.example.com", controls["SMTPServer"].Text);
            Assert.True(((CheckBox)controls["SendReport"]).Checked);
            Assert.Equal(1, ((ComboBox)controls["Reaction"]).SelectedIndex);

            MyConfig.Config config = new MyConfig.Config();
            Assert.Equal("mail.example.com", config.Get("SMTPServer", ""));
            Assert.True(config.Get("SendReport", false));
            Assert.Equal(MyConfig.Config.REACTION_REMOVE_ATTACH, config.Get("Reaction", 0));

            // 2 is past the two items, so ReadForm leaves the index at 1 rather than failing.
            AgentTests.SetValues("iReaction", 2);
            new MyConfig.Config().ReadForm(form.Controls);
            Assert.Equal(1, ((ComboBox)controls["Reaction"]).SelectedIndex);
        }

        [Fact]
        public void GetGivesDefaultForMissingBlankOrOtherTypeValues()
        {
            // "sReaction" holds a string and "iSendReport" an int, so reading them with an int or
            // a bool default gives the default. Blank and whitespace-only strings, non-breaking
            // space included, count as missing.
            AgentTests.SetValues("sBlank", "", "sSpaces", " \u00A0 ", "sReaction", "1", "iSendReport", 1);
            MyConfig.Config config = new MyConfig.Config();

            Assert.Equal("default", config.Get("Missing", "default"));
            Assert.Equal("default", config.Get("Blank", "default"));
            Assert.Equal("default", config.Get("Spaces", "default"));
            Assert.Equal(0, config.Get("Reaction", 0));
            Assert.False(config.Get("SendReport", false));
        }

        [Fact]
        public void FullListNamesEachValueRead()
        {
            AgentTests.SetValues("sSMTPServer", "mail.example.com", "bSendReport", true, "iReaction", 1);
            string list = new MyConfig.Config()._GetFullList();

            // One name=value line per value, in the order the test wrote them, with names stripped
            // of their type prefix, a bool shown as True, and CRLF endings.
            Assert.Equal("SMTPServer=mail.example.com\r\nSendReport=True\r\nReaction=1\r\n", list);
        }
    }
}
