using System;
using System.Collections.Generic;

namespace Photocabine.Core
{
    /// <summary>
    /// Command-line switches: a token that starts with the prefix is a switch, and the token after it,
    /// when it is not a switch, is its value.
    /// </summary>
    public class InputArguments
    {
        private readonly Dictionary<string, string> _switches;

        public InputArguments(string[] args, string keyPrefix, bool caseSensitive)
        {
            _switches = new Dictionary<string, string>(caseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++)
            {
                if (!IsSwitch(args[i], keyPrefix))
                    continue;
                bool hasValue = i + 1 < args.Length && !IsSwitch(args[i + 1], keyPrefix);
                _switches[args[i].Substring(keyPrefix.Length)] = hasValue ? args[i + 1] : null;
            }
        }

        public string this[string key] => _switches.TryGetValue(key, out var value) ? value : null;

        public bool Contains(string key)
        {
            return _switches.ContainsKey(key);
        }

        private static bool IsSwitch(string arg, string keyPrefix)
        {
            return arg.StartsWith(keyPrefix, StringComparison.Ordinal);
        }
    }
}
