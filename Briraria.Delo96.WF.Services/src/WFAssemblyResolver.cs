using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Briraria.Delo96.WF.Services
{
    /// <summary>
    /// Находит сборки библиотек процессов (WF_LIBRARY.STRONG_NAME), которые среда исполнения
    /// загружает по имени типа процесса: сначала в каталоге отладочных библиотек
    /// (DeloWF.DebugLibraryDir, если задан), затем в каталоге службы.
    /// </summary>
    public class WFAssemblyResolver
    {
        private readonly string _debugLibraryDir;
        private readonly Dictionary<string, Assembly> _loaded = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

        public WFAssemblyResolver(string debugLibraryDir)
        {
            _debugLibraryDir = debugLibraryDir;
        }

        /// <summary>
        /// Подписывается на AssemblyResolve текущего домена.
        /// </summary>
        public void Initialize()
        {
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        private Assembly Resolve(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            lock (_loaded)
            {
                Assembly assembly;
                if (_loaded.TryGetValue(name, out assembly))
                    return assembly;

                foreach (string dir in new[] { _debugLibraryDir, AppDomain.CurrentDomain.BaseDirectory })
                {
                    if (string.IsNullOrEmpty(dir))
                        continue;
                    string path = Path.Combine(dir, name + ".dll");
                    if (File.Exists(path))
                        return _loaded[name] = Assembly.LoadFrom(path);
                }
                return null;
            }
        }
    }
}
