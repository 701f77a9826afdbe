/*
 * Reads and rewrites the "Environment" multi-string value of a registry key as a name-to-value
 * dictionary. GetEnvironmentVariables parses the stored "name=value" lines.
 * UpdateEnvironmentVariables merges new values into that result and writes it back through
 * IRegistryKeyWrapper, dropping entries with empty values.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Mindscape.Elrolix.Agent.Common.Utilities
{
    [SupportedOSPlatform("windows")]
    public class RegistryHelper : IRegistryHelper
    {
        public static string EnvironmentRegistryKeyName = "Environment";

        private readonly RegistryHive _hive;

        public RegistryHelper(RegistryHive hive = RegistryHive.LocalMachine)
        {
            _hive = hive;
        }

        public RegistryKey GetRegistryKey(string keyPath)
        {
            // The view follows the OS bitness, so a 32-bit process on 64-bit Windows still sees
            // the 64-bit view. The subkey opens writable and is null when missing; the caller
            // disposes the key returned.
            var baseKey = RegistryKey.OpenBaseKey(_hive, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
            if (!String.IsNullOrEmpty(keyPath)) {
                return baseKey.OpenSubKey(keyPath, true);
            }
            return baseKey;
        }

        public object GetRegistryValue(string keyPath, string valueName)
        {
            // The key is disposed after the read; a missing key or a missing value yields null.
            using var key = GetRegistryKey(keyPath);

            return key?.GetValue(valueName);
        }

        public Dictionary<string, string> GetEnvironmentVariables(IRegistryKeyWrapper key)
        {
            // The value is cast to a string array; when the value is missing, the empty default is
            // used.
            var pairs = (string[])key.GetValue(EnvironmentRegistryKeyName, new string[] { });
            return ConvertKeyValuePairsToDictionary(pairs);
        }

        /// <summary>
        /// Keeps the first occurrence of a duplicate name. A value may itself hold '='.
        /// </summary>
        internal Dictionary<string, string> ConvertKeyValuePairsToDictionary(string[] keyValuePairs)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            if (keyValuePairs == null || keyValuePairs.Length == 0) {
                return result;
            }
            // Filter out the "%" line used by service control manager, and anything else that isn't a key value pair
            var keyValues = keyValuePairs.Select(s => s.Split('=', 2))
                .Where(s => s.Length == 2).ToList();
            // Keys are case-sensitive here. For example, ["%", "A=1", "A=2", "P=x=y"] gives A→"1"
            // and P→"x=y".
            foreach (var keyValue in keyValues) {
                if (!result.ContainsKey(keyValue[0])) {
                    result.Add(keyValue[0], keyValue[1]);
                }
            }
            return result;
        }

        /// <summary>
        /// For example, stored ["A=1","B=2"] updated with {B:"", C:"3"} writes ["A=1","C=3"], so an
        /// empty value removes that name. Lines read without '=' are not written back.
        /// </summary>
        public void UpdateEnvironmentVariables(IRegistryKeyWrapper key, Dictionary<string, string> environmentVariables)
        {
            Dictionary<string, string> keyValuePairs = GetEnvironmentVariables(key);
            foreach (var environmentVariable in environmentVariables) {
                if (keyValuePairs.ContainsKey(environmentVariable.Key)) {
                    keyValuePairs[environmentVariable.Key] = environmentVariable.Value;
                } else {
                    keyValuePairs.Add(environmentVariable.Key, environmentVariable.Value);
                }
            }
            var values = keyValuePairs.Where(kvp => !String.IsNullOrEmpty(kvp.Value))
                .Select(kvp => kvp.Key + "=" + kvp.Value).ToArray();
            // When nothing remains, the value is deleted instead of being written as an empty
            // array.
            if (values.Length == 0) {
                key.DeleteValue(EnvironmentRegistryKeyName);
                return;
            }
            key.SetValue(EnvironmentRegistryKeyName, values);
        }
    }
}
