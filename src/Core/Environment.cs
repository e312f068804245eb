/*
 * Holds the process-wide root path and the services.
 */
using System;
using System.IO;

namespace Elvavex
{
    public class Environment(string rootPath, IServiceProvider services)
    {
        public static Environment Current { get; set; }

        IServiceProvider Services { get; } = services;

        /// <summary>
        /// Strips leading ~ and / so that Path.Combine stays under the root: "~/Files/a.png" gives
        /// &lt;root&gt;/Files/a.png.
        /// </summary>
        public string MapVirtualPath(string path) => Path.Combine(rootPath, path.TrimStart('~', '/'));

        public static T GetService<T>() => (T)Current.Services.GetService(typeof(T));
    }
}
