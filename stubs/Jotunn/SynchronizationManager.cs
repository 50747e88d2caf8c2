// Stand-in for the Jötunn library mod: server configuration synchronization.
using System;
using UnityEngine;

namespace Jotunn.Managers
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; internal set; }
    }

    public class SynchronizationManager
    {
        private static SynchronizationManager _instance;

        static SynchronizationManager() => StandInEngine.WorldReset += () => OnConfigurationSynchronized = null;

        public static SynchronizationManager Instance => _instance ??= new SynchronizationManager();

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        // Stand-in only: a configuration sync from the server has been applied.
        public void ApplyConfigurationSync(bool initial) =>
            OnConfigurationSynchronized?.Invoke(this, new ConfigurationSynchronizationEventArgs { InitialSynchronization = initial });
    }
}
