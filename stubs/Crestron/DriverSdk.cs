// Stand-in for the controller's host SDK (not rebuilt): the types a driver extension is built
// from and talks to the host through, in their plainest working form.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.DeviceDrivers.SDK.EntityModel.Events;
using Crestron.DeviceDrivers.SDK.Interfaces;

namespace Crestron.DeviceDrivers.EntityModel
{
    public enum AvailabilityState { OFFLINE, ONLINE }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>A value the user entered for a configuration item.</summary>
    public struct DriverEntityValue
    {
        public DriverEntityValue(object value) { Value = value; }

        public object Value { get; }
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>What the host hands a driver it creates.</summary>
    public class DriverControllerCreationArgs
    {
        public DriverControllerCreationArgs(DataDrivenConfigurationController configuration) { Configuration = configuration; }

        public DataDrivenConfigurationController Configuration { get; }
    }

    /// <summary>The host's services a driver may use.</summary>
    public class DriverImplementationResources
    {
        public DriverImplementationResources(ILicensing licensing) { Licensing = licensing; }

        public ILicensing Licensing { get; }
    }
}

namespace Crestron.DeviceDrivers.SDK.Interfaces
{
    /// <summary>The host's licensing: answers, when the host gets to it, whether a key is licensed.</summary>
    public interface ILicensing
    {
        void RequestLicenseState(string licenseKey, Action<bool> answer);
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    /// <summary>One item of a driver's configuration, as the host shows it to the user.</summary>
    public class ConfigurationItem
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
        public object Default { get; set; }
    }

    /// <summary>What an apply found wrong: item key to error.</summary>
    public class ConfigurationItemErrors
    {
        public Dictionary<string, string> Errors { get; } = new Dictionary<string, string>();
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Events
{
    public class DefinitionChangedEventArgs : EventArgs
    {
        public DefinitionChangedEventArgs(int itemCount) { ItemCount = itemCount; }

        public int ItemCount { get; }
    }
}

namespace Crestron.DeviceDrivers.SDK.Extensions
{
    /// <summary>
    /// Base of a driver extension: its configuration, the definition-changed event, the UI values it
    /// shows and the actions the user can press.
    /// </summary>
    public abstract class ExtensionDriverBase : IDisposable
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, object> _ui = new Dictionary<string, object>();
        private readonly Dictionary<string, Action> _actions = new Dictionary<string, Action>();

        protected ExtensionDriverBase(DriverControllerCreationArgs args, DriverImplementationResources resources)
        {
            ConfigurationController = args.Configuration;
        }

        public DataDrivenConfigurationController ConfigurationController { get; }

        public event EventHandler<DefinitionChangedEventArgs> DefinitionChanged;

        /// <summary>Raised with the key and the new value each time a UI value changes.</summary>
        public event Action<string, object> UiValueChanged;

        protected void RaiseDefinitionChangedEvent() => DefinitionChanged?.Invoke(this, new DefinitionChangedEventArgs(ConfigurationController.Items.Count));

        public IDictionary<string, object> UiValues { get { lock (_lock) return new Dictionary<string, object>(_ui); } }

        public void SetUiValue(string key, object value)
        {
            lock (_lock)
            {
                if (_ui.TryGetValue(key, out object old) && Equals(old, value)) return;
                _ui[key] = value;
            }
            UiValueChanged?.Invoke(key, value);
        }

        public void DefineAction(string name, Action action)
        {
            lock (_lock) _actions[name] = action;
        }

        /// <summary>The host calls an action when the user presses it; false when there is none.</summary>
        public bool InvokeAction(string name)
        {
            Action action;
            lock (_lock) if (!_actions.TryGetValue(name, out action)) return false;
            action();
            return true;
        }

        public virtual void Dispose() { }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>
    /// The host's side of a driver's configuration: the items the driver defines, the apply that
    /// takes the user's values, and the driver's saved values, kept in a file so they survive a
    /// restart.
    /// </summary>
    public class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Apply }

        private readonly object _lock = new object();
        private readonly string _file;
        private readonly List<ConfigurationItem> _items = new List<ConfigurationItem>();
        private Dictionary<string, string> _saved = new Dictionary<string, string>();

        public DataDrivenConfigurationController(string savedValuesFile) { _file = savedValuesFile; }

        public IList<ConfigurationItem> Items { get { lock (_lock) return _items.ToArray(); } }

        public Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> Applier { get; set; }

        public bool IsRestored { get; private set; }

        public void DefineItem(ConfigurationItem item)
        {
            lock (_lock)
            {
                _items.RemoveAll(i => i.Key == item.Key);
                _items.Add(item);
            }
        }

        /// <summary>Hands the user's values to the driver; null when it found nothing wrong.</summary>
        public ConfigurationItemErrors Apply(string stepId, IDictionary<string, DriverEntityValue?> values) =>
            Applier?.Invoke(ApplyConfigurationAction.Apply, stepId, values);

        /// <summary>Loads the saved values from the file, when there is one.</summary>
        public void Restore()
        {
            lock (_lock)
            {
                if (System.IO.File.Exists(_file))
                    _saved = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(System.IO.File.ReadAllText(_file)) ?? _saved;
                IsRestored = true;
            }
        }

        public bool TryGetSavedValue(string key, out string value)
        {
            lock (_lock) return _saved.TryGetValue(key, out value);
        }

        public void SetSavedValue(string key, string value)
        {
            lock (_lock)
            {
                _saved[key] = value;
                System.IO.File.WriteAllText(_file, Newtonsoft.Json.JsonConvert.SerializeObject(_saved, Newtonsoft.Json.Formatting.Indented));
            }
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.Host
{
    /// <summary>The host's licensing stand-in: every key it is asked about is not licensed.</summary>
    public class HostLicensing : ILicensing
    {
        private readonly List<Action<bool>> _pending = new List<Action<bool>>();

        public void RequestLicenseState(string licenseKey, Action<bool> answer)
        {
            lock (_pending) _pending.Add(answer);
        }

        /// <summary>The host answers the questions it was asked: no, always.</summary>
        public void AnswerPending()
        {
            Action<bool>[] answers;
            lock (_pending) { answers = _pending.ToArray(); _pending.Clear(); }
            foreach (var answer in answers) answer(false);
        }
    }
}
