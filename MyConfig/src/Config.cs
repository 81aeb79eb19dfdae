using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MyConfig {
    /// <remarks>
    /// MyConfig.Config
    ///
    /// Class to handle the configuration and registry functions.
    ///
    /// This class was styled after the .Net Config class which uses a similar style.
    /// Both classes can be used independently.
    /// Note:  It was neccessary to use an additional identifier for Control because
    /// some Controls shared the same name as another control, even across pages.
    ///
    /// </remarks>
    public class Config
    {
        // Strings for registry

        public static string REGISTRY_KEY = @"Software\StarXXX\Exchange\EAAP";

        // EAAP specific values are here.  The C# implementation simply
        // allows other components to override these values.

        public static int LOG_NONE = 0;
        /// <summary>
        /// A message is logged only when its level is at or below LogType, so LOG_MINIMUM lines
        /// appear at every setting except LOG_NONE.
        /// </summary>
        public static int LOG_MINIMUM = 1;
        public static int LOG_FULL = 2;
        public static int LOG_DEBUG = 3;

        /// <summary>
        /// These values are the item indexes of the Reaction combo box, because SaveForm stores
        /// SelectedIndex. The item order in the form must match them.
        /// </summary>
        public static int REACTION_REJECT = 0;
        public static int REACTION_REMOVE_ATTACH = 1;

        // These Dictionaries are used to store the values read from registry when requesting a Get
        // outside a form handler
        private Dictionary<string, string> mStrings = new Dictionary<string, string>();
        private Dictionary<string, int> mInts = new Dictionary<string, int>();
        private Dictionary<string, bool> mBooleans = new Dictionary<string, bool>();

        /// <summary>
        /// Values are read from the registry only here. Later registry changes need a new Config.
        /// </summary>
        public Config()
        {
            FillDictionaries();
        }

        /// <summary>
        /// Query the object for it's internal values
        /// </summary>
        /// <returns>String containing NewLine delimited list of name=value pairings</returns>
        public string _GetFullList()
        {
            // Lists strings first, then booleans, then ints, as "name=value\r\n". Booleans print
            // as True or False.
            string FullList = "";

            foreach (string sKey in mStrings.Keys)
            {
                FullList += string.Format("{0}={1}\r\n", sKey, mStrings[sKey]);
            }

            foreach (string sKey in mBooleans.Keys)
            {
                FullList += string.Format("{0}={1}\r\n", sKey, mBooleans[sKey]);
            }

            foreach (string sKey in mInts.Keys)
            {
                FullList += string.Format("{0}={1}\r\n", sKey, mInts[sKey]);
            }

            return FullList;
        }

        /// <summary>
        /// Gets the value for a registry KeyName where a string is expected.
        /// </summary>
        /// <param name="keyName">The name of the key to query</param>
        /// <param name="defaultValue">The default value to use if the KeyName is not found or empty</param>
        /// <returns>A string value or DefaultValue if empty or not found</returns>
        public string Get(string keyName, string defaultValue)
        {
            // A string value that is missing, or only whitespace, returns the default. A blank
            // setting therefore cannot override a non-empty default. The bool and int overloads
            // have no such check.
            string returnValue = "";
            if (this.mStrings.ContainsKey(keyName))
            {
                returnValue = this.mStrings[keyName];
            }
            else
            {
                return defaultValue;
            }
            if (returnValue.Trim().Length == 0)
                return defaultValue;
            else
                return returnValue;
        }

        /// <summary>
        /// Gets the value for a registry KeyName where a Boolean is expected.
        /// </summary>
        /// <param name="keyName">The name of the key to query</param>
        /// <param name="defaultValue">The default value to use if the KeyName is not found or empty</param>
        /// <returns>A bool value or DefaultValue if empty or not found</returns>
        public bool Get(string keyName, bool defaultValue)
        {
            // Each type has its own dictionary. A value saved under another prefix is not found:
            // "sLogType" is invisible to Get("LogType", 3).
            if (this.mBooleans.ContainsKey(keyName))
            {
                return this.mBooleans[keyName];
            }
            else
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Gets the value for a registry KeyName where an Integer is expected.
        /// </summary>
        /// <param name="keyName">The name of the key to query</param>
        /// <param name="defaultValue">The default value to use if the KeyName is not found or empty</param>
        /// <returns>A Integer value or DefaultValue if empty or not found</returns>
        public int Get(string keyName, int defaultValue)
        {
            if (this.mInts.ContainsKey(keyName))
            {
                return this.mInts[keyName];
            }
            else
            {
                return defaultValue;
            }
        }

        // Public Functions for Config and Registry

        /// <summary>
        /// Saves specific control settings to the HKEY_LOCAL_MACHINE Registry using key = REGISTRY_KEY.  This
        /// method uses recursive rountines to walk the controls collection of a Form.  It searches for
        /// TextBox (s), CheckBox (b) and ComboBox (i) controls.  That data is stored with the matching
        /// prefix and control name.  This public version is called with controls collection.
        /// </summary>
        /// <remarks>
        /// Note: forms should be saved prior to changing active registry.
        /// </remarks>
        /// <param name="controls">The Controls collection from a Form</param>
        /// <returns>True if Ok, otherwise False on ERROR</returns>
        public bool SaveForm(Control.ControlCollection controls)
        {
            // Nested containers are saved first, then this level's controls. Every control name
            // lands in one key, so names must be unique across the whole form.
            foreach (Control c in controls)
            {
                if (c.Controls.Count > 0)
                    SaveForm(c.Controls);
            }

            // Writing under HKLM needs administrator rights; without them CreateSubKey throws
            // instead of returning null.
            RegistryKey key = Registry.LocalMachine.CreateSubKey(REGISTRY_KEY);

            if (key != null)
            {
                foreach (TextBox tb in controls.OfType<TextBox>().ToArray<TextBox>())
                    key.SetValue("s" + tb.Name, tb.Text);

                // A bool is stored as the string "True" or "False", which is why reading goes
                // through Convert.ToBoolean.
                foreach (CheckBox cb in controls.OfType<CheckBox>().ToArray<CheckBox>())
                    key.SetValue("b" + cb.Name, cb.Checked);

                foreach (ComboBox cb in controls.OfType<ComboBox>().ToArray<ComboBox>())
                    key.SetValue("i" + cb.Name, cb.SelectedIndex);
                
                key.Close();    // Good practice to release.
                return true;    // Ok
            }
            return false;       // failed.
        }

        public void ReadForm(Control.ControlCollection controls)
        {
            foreach (Control c in controls)
            {
                if (c.Controls.Count > 0)
                    ReadForm(c.Controls);
            }

            RegistryKey key = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY);

            if (key != null)
            {
                foreach (TextBox tb in controls.OfType<TextBox>().ToArray<TextBox>())
                    tb.Text = (string)key.GetValue("s" + tb.Name, tb.Text);

                foreach (CheckBox cb in controls.OfType<CheckBox>().ToArray<CheckBox>())
                    cb.Checked = Convert.ToBoolean(key.GetValue("b" + cb.Name, cb.Checked));

                foreach (ComboBox cb in controls.OfType<ComboBox>().ToArray<ComboBox>())
                {
                    // The stored value must be a DWORD, or the cast throws. An index past the
                    // items is ignored. -1 passes the check and clears the selection.
                    int index = (int)key.GetValue("i" + cb.Name, cb.SelectedIndex);
                    if (index < cb.Items.Count)
                        cb.SelectedIndex = index;
                }

                key.Close();    // Good practice to release.
            }
        }

        // Private Functions for Config

        /// <summary>
        /// This function fills global memory arrays that we use to access the
        /// regitry values in a non-form context.
        /// </summary>
        private void FillDictionaries()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY);
            char prefix = 'X';

            // If the key does not exist, every dictionary stays empty and each Get returns its
            // default.
            if (key != null)
            {
                mStrings.Clear();
                mBooleans.Clear();
                mInts.Clear();

                // The first letter of each value name picks the dictionary and the rest becomes
                // the key: "bSendReport" = "True" sets mBooleans["SendReport"] = true. Empty names
                // and other prefixes are skipped.
                foreach (string s in key.GetValueNames())
                {
                    if (s.Length == 0)
                        continue;

                    prefix = s[0];

                    if (prefix == 'b')
                    {
                        mBooleans[s.Remove(0, 1)] = Convert.ToBoolean(key.GetValue(s, false));
                        continue;
                    }
                    if (prefix == 'i')
                    {
                        // A value that is not a DWORD makes this cast throw, and that exception
                        // leaves the Config constructor.
                        mInts[s.Remove(0, 1)] = (int)key.GetValue(s, 0);
                        continue;
                    }
                    if (prefix == 's')
                    {
                        this.mStrings[s.Remove(0, 1)] = (string)key.GetValue(s, "");
                        continue;
                    }

                }
                key.Close();
            }
            // else not found
        }
    }
}
