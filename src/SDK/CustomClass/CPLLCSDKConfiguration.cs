/*
 * An extension's configuration: the items it offers the user, with their current values and the
 * checks an applied value must pass, the values it saves with the host so they survive a restart,
 * and which items an error key is shown on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace SOLNOTEC.SDK.CustomClass {
    public class CPLLCSDKConfiguration {
        private readonly DataDrivenConfigurationController controller;
        private readonly object syncRoot = new object();
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        /// <summary>
        /// The allowed range of each number item; an item without an entry holds text.
        /// </summary>
        private readonly Dictionary<string, Tuple<long, long>> ranges = new Dictionary<string, Tuple<long, long>>();
        private readonly HashSet<string> required = new HashSet<string>();
        private readonly Dictionary<string, object> savedDefaults = new Dictionary<string, object>();
        private readonly Dictionary<string, string[]> errorFields = new Dictionary<string, string[]>();

        public CPLLCSDKConfiguration(DataDrivenConfigurationController controller) {
            this.controller = controller;
        }

        /// <summary>
        /// True once the host has restored the saved values.
        /// </summary>
        public bool isRestored => controller.IsRestored;

        public void addString(string key, string label, string description, string defaultValue, bool isRequired, bool isSecret) {
            define(key, label, description, defaultValue);
            lock (syncRoot) {
                if (isRequired) required.Add(key);
            }
        }

        public void addLong(string key, string label, string description, long defaultValue, long minimum, long maximum) {
            define(key, label, description, defaultValue);
            lock (syncRoot) {
                ranges[key] = Tuple.Create(minimum, maximum);
            }
        }

        private void define(string key, string label, string description, object defaultValue) {
            controller.DefineItem(new ConfigurationItem { Key = key, Label = label, Description = description, Default = defaultValue });
            lock (syncRoot) {
                values[key] = defaultValue;
            }
        }

        public void addSaved(string key, object defaultValue) {
            lock (syncRoot) {
                savedDefaults[key] = defaultValue;
            }
        }

        /// <summary>
        /// Shows errorKey on each of fields when that error is raised.
        /// </summary>
        public void errorsOn(string errorKey, string[] fields) {
            lock (syncRoot) {
                errorFields[errorKey] = fields;
            }
        }

        public string[] fieldsOf(string errorKey) {
            lock (syncRoot) {
                return errorFields.TryGetValue(errorKey, out string[] fields) ? fields : new string[0];
            }
        }

        /// <summary>
        /// Checks an applied value and keeps it; returns what is wrong with it, or null. A value of
        /// an unknown item is ignored, and a null value clears the item.
        /// </summary>
        public string set(string key, object value) {
            lock (syncRoot) {
                if (!values.ContainsKey(key)) {
                    return null;
                }
                string text = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
                if (ranges.TryGetValue(key, out Tuple<long, long> range)) {
                    if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number)
                        || number < range.Item1 || number > range.Item2) {
                        return $@"{key} must be a number from {range.Item1} to {range.Item2}";
                    }
                    values[key] = number;
                    return null;
                }
                if (text == string.Empty && required.Contains(key)) {
                    return $@"{key} is required";
                }
                values[key] = text;
                return null;
            }
        }

        public string getString(string key) {
            lock (syncRoot) {
                return values.TryGetValue(key, out object value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
            }
        }

        public long getLong(string key) {
            lock (syncRoot) {
                return values.TryGetValue(key, out object value) ? Convert.ToInt64(value, CultureInfo.InvariantCulture) : 0;
            }
        }

        /// <summary>
        /// The saved value; while none is saved or the values are not restored, the default given
        /// to addSaved, else defaultValue.
        /// </summary>
        public T getSaved<T>(string key, T defaultValue) {
            if (!controller.TryGetSavedValue(key, out string text)) {
                lock (syncRoot) {
                    return savedDefaults.TryGetValue(key, out object saved) && saved is T value ? value : defaultValue;
                }
            }
            return (T) Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }

        public void storeSaved(string key, object value, DataDrivenConfigurationController store) {
            store.SetSavedValue(key, Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }
}
