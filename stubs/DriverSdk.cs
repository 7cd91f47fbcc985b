/*
 * Stand-in for Crestron Home's driver SDK, not the SDK itself: only the types and members that this
 * project's drivers call, plus the few entry points the example host and the tests need. Crestron
 * Home is the host and is not rebuilt here.
 */
using System;
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>What the host hands a driver when it creates it.</summary>
    public class DriverControllerCreationArgs
    {
        /// <summary>The host's debugging switch at creation.</summary>
        public bool Debugging { get; set; }
    }

    /// <summary>The host's console and error log, handed to a driver when it is created.</summary>
    public class DriverImplementationResources
    {
        public DriverLog Console { get; } = new DriverLog();
        public DriverLog ErrorLog { get; } = new DriverLog();
    }

    /// <summary>A log that the driver writes and the host reads.</summary>
    public class DriverLog
    {
        readonly List<string> lines = new List<string>();

        /// <summary>Raised for each line as it is written.</summary>
        public event Action<string> Written;

        public void Write(string line)
        {
            lock (lines) lines.Add(line);
            Written?.Invoke(line);
        }

        public string[] Lines
        {
            get { lock (lines) return lines.ToArray(); }
        }
    }

    /// <summary>A value as the host passes it: text, a number or a boolean.</summary>
    public struct DriverEntityValue
    {
        public DriverEntityValue(object value) { Value = value; }
        public object Value { get; }
    }

    /// <summary>The notes a driver answers to an applied step: item name to message.</summary>
    public class ConfigurationItemErrors
    {
        public ConfigurationItemErrors(IDictionary<string, string> errors)
        {
            Errors = new Dictionary<string, string>(errors);
        }
        public IReadOnlyDictionary<string, string> Errors { get; }
    }

    /// <summary>One item of a driver's configuration form, as the host shows it.</summary>
    public class ConfigurationItem
    {
        public string Name { get; set; }
        public string Label { get; set; }
        /// <summary>The step of the form that shows the item.</summary>
        public string Step { get; set; }
        public object Default { get; set; }
        /// <summary>A list's choices, or the labels of a "|"-separated value.</summary>
        public string[] Choices { get; set; }
        public string Example { get; set; }
        public bool Required { get; set; }
        /// <summary>Typed hidden, as a password.</summary>
        public bool Secret { get; set; }
    }

    /// <summary>
    /// The host's side of a driver's configuration form: it keeps every value applied so far and
    /// hands the driver's handler all it holds, with the step's new values merged in.
    /// </summary>
    public class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Apply }

        public delegate ConfigurationItemErrors ApplyHandler(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values);

        readonly ApplyHandler handler;
        readonly Dictionary<string, DriverEntityValue?> held = new Dictionary<string, DriverEntityValue?>();

        public DataDrivenConfigurationController(ApplyHandler handler, IEnumerable<ConfigurationItem> items)
        {
            this.handler = handler;
            Items = new List<ConfigurationItem>(items);
        }

        /// <summary>The form the host shows.</summary>
        public IReadOnlyList<ConfigurationItem> Items { get; }

        /// <summary>Host: the installer applies one step of the form.</summary>
        public ConfigurationItemErrors Apply(string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            foreach (var pair in values)
                held[pair.Key] = pair.Value;
            return handler(ApplyConfigurationAction.Apply, stepId, new Dictionary<string, DriverEntityValue?>(held));
        }
    }
}
