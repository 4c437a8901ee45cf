using HardwareLib.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace HardwareLib
{
    /// <summary>
    /// Use this class to configure you <see cref="ILabManager"/>
    /// </summary>
    public static class HardwareServiceProvider
    {
        private static Dictionary<Type, Func<object>> _factories = new Dictionary<Type, Func<object>>();
        private static Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        /// <summary>
        /// Default platform independed configuration for <see cref="ILabManager"/>
        /// </summary>
        public static void Configure()
        {
            // linux only by now
            // ILabManager implementation for Linux
            IConnectionAdapter bluetoothAdapter = null;
            try
            {
                var task = PlatformDepended.LinuxBluetooth.LinuxBluetoothAdapter.GetInstance();
                // Waits at most 400 ms. If discovery is slower or throws, the manager gets a null
                // Bluetooth adapter and only USB. The .Result call blocks the calling thread.
                if (Task.WhenAny(task, Task.Delay(400)).Result == task)
                {
                    bluetoothAdapter = task.Result;
                }
            }
            catch (System.Exception)
            {
                bluetoothAdapter = null;
            }

            // The lambda captures the adapter chosen above, and LabManager is built only on the
            // first GetService call. Calling Configure twice throws because the type is already
            // registered.
            AddService<ILabManager>(() =>
                new LabManager(bluetoothAdapter, new PlatformDepended.LinuxCom.LinuxUsbAdapter()));
        }

        /// <summary>
        /// Add your type of service manager
        /// </summary>
        /// <typeparam name="T">service inteface</typeparam>
        /// <param name="factoryFunc">service constructor</param>
        public static void AddService<T>(Func<object> factoryFunc)
        {
            _factories.Add(typeof(T), factoryFunc);
        }

        /// <summary>
        /// Add your type of service manager
        /// </summary>
        /// <typeparam name="T">service inteface</typeparam>
        /// <param name="instance">service instance</param>
        public static void AddService<T>(T instance)
        {
            _instances.Add(typeof(T), instance);
        }

        /// <summary>
        /// returns instance of interface of type <typeparamref name="T"/>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static T GetService<T>()
        {
            var t = typeof(T);
            try
            {
                // A registered instance wins over a factory, and a factory runs once before its
                // result is cached. Any failure, including a bad cast, returns default, so callers
                // must handle null.
                if (_instances.ContainsKey(t)) return (T)_instances[t];
                if (_factories.ContainsKey(t))
                {
                    _instances[t] = _factories[t].Invoke();
                    return (T)_instances[t];
                }
            }
            catch { }
            return default(T);
        }
    }
}
