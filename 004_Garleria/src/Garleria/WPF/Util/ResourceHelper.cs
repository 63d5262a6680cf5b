using System;
using System.Collections.Generic;
using System.Windows;

namespace Garleria.WPF.Util
{
    public static class ResourceHelper
    {
        private static readonly Dictionary<string, ResourceDictionary> _dictionaries = new Dictionary<string, ResourceDictionary>();

        /// <summary>
        /// The value under key in the named dictionary that ships in Themes, loaded once; default
        /// where the key is missing.
        /// </summary>
        public static T GetDictionaryDefined<T>(string dictionary, string key)
        {
            ResourceDictionary resources;
            lock (_dictionaries)
            {
                if (!_dictionaries.TryGetValue(dictionary, out resources))
                {
                    resources = new ResourceDictionary
                    {
                        Source = new Uri(String.Format("pack://application:,,,/Garleria;component/src/Garleria/WPF/Themes/{0}.xaml", dictionary))
                    };
                    _dictionaries[dictionary] = resources;
                }
            }
            return resources.Contains(key) ? (T)resources[key] : default(T);
        }
    }
}
