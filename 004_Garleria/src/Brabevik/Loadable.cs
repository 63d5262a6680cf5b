using System.IO;
using System.Xml.Serialization;
using Brabevik.Info;

namespace Brabevik
{
    /// <summary>
    /// The one T of the process, read from "T's name".xml in the program's folder, or a new T when
    /// that file is missing.
    /// </summary>
    public class Loadable<T> where T : new()
    {
        private static readonly object _lock = new object();
        private static T _instance;
        private static bool _loaded;

        public static T Instance
        {
            get
            {
                // The lock means concurrent first reads still read the file only once.
                lock (_lock)
                {
                    if (!_loaded)
                    {
                        string path = Path.Combine(AppInfo.AppDirectory, typeof(T).Name + ".xml");
                        if (File.Exists(path))
                        {
                            using (var stream = File.OpenRead(path))
                                _instance = (T)new XmlSerializer(typeof(T)).Deserialize(stream);
                        }
                        else
                        {
                            _instance = new T();
                        }
                        // Set only after success, so a default T made for a missing file is kept
                        // even if the file appears later.
                        _loaded = true;
                    }
                    return _instance;
                }
            }
        }
    }
}
