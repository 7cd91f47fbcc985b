using Crestron.DeviceDrivers.SDK;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SOLNOTEC.SDK.Host
{
    /// <summary>
    /// The configuration items a driver offers the host, and the values the host applied. An item
    /// with no value yet answers its default.
    /// </summary>
    public class CPLLCSDKConfigurationItems
    {
        #region Declarations
        readonly List<ConfigurationItem> definitions = new List<ConfigurationItem>();
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        #endregion

        #region Definitions
        /// <summary>The items in the order they were added, for the host's form.</summary>
        public ConfigurationItem[] items
        {
            get { lock (definitions) return definitions.ToArray(); }
        }

        public void addString(string name, string label, string step, string def, bool required, bool secret)
            => add(new ConfigurationItem { Name = name, Label = label, Step = step, Default = def, Required = required, Secret = secret });

        public void addLong(string name, string label, string step, long def, bool required)
            => add(new ConfigurationItem { Name = name, Label = label, Step = step, Default = def, Required = required });

        public void addBoolean(string name, string label, string step, bool def, bool required, bool secret)
            => add(new ConfigurationItem { Name = name, Label = label, Step = step, Default = def, Required = required, Secret = secret });

        /// <summary>A choice of one of choices.</summary>
        public void addList(string name, string label, string step, string def, string[] choices, bool required)
            => add(new ConfigurationItem { Name = name, Label = label, Step = step, Default = def, Choices = choices, Required = required });

        /// <summary>Several values in one text, separated by "|": labels name them, example hints at them.</summary>
        public void addParameters(string name, string label, string[] labels, string example, string def, bool required, string step = "System")
            => add(new ConfigurationItem { Name = name, Label = label, Step = step, Default = def, Choices = labels, Example = example, Required = required });

        void add(ConfigurationItem item)
        {
            lock (definitions)
            {
                definitions.RemoveAll(d => d.Name == item.Name);
                definitions.Add(item);
            }
        }
        #endregion

        #region Values
        /// <summary>Keeps a value the host applied.</summary>
        public void setValue(string name, object value)
        {
            lock (values) values[name] = value;
        }

        /// <summary>True once the host applied a value for the item.</summary>
        public bool wasReceived(string name)
        {
            lock (values) return values.ContainsKey(name);
        }

        public string getString(string name)
        {
            object value = null;
            lock (values) values.TryGetValue(name, out value);
            if (value == null)
                lock (definitions) value = definitions.FirstOrDefault(d => d.Name == name)?.Default;
            return System.Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>0 when the value is no whole number.</summary>
        public long getLong(string name)
        {
            return long.TryParse(getString(name).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) ? value : 0;
        }

        /// <summary>True for "true" in any case.</summary>
        public bool getBool(string name)
        {
            return bool.TryParse(getString(name).Trim(), out bool value) && value;
        }

        /// <summary>The value split on "|", padded with empty texts to at least count entries.</summary>
        public string[] getParameters(string name, int count)
        {
            string[] parts = getString(name).Split('|');
            return parts.Concat(Enumerable.Repeat(string.Empty, System.Math.Max(0, count - parts.Length))).ToArray();
        }
        #endregion
    }
}
