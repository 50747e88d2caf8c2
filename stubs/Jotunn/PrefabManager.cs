// Stand-in for the Jötunn library mod: custom prefabs and the prefab manager.
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        // fixReference resolves Jötunn's mock references; the stand-in has none to resolve.
        public CustomPrefab(GameObject prefab, bool fixReference) => Prefab = prefab;

        public GameObject Prefab { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager _instance;
        private readonly Dictionary<string, CustomPrefab> _prefabs = new Dictionary<string, CustomPrefab>();

        static PrefabManager() => StandInEngine.WorldReset += () => _instance = null;

        public static PrefabManager Instance => _instance ??= new PrefabManager();

        public GameObject GetPrefab(string name)
        {
            if (_prefabs.TryGetValue(name, out var custom) && custom.Prefab) return custom.Prefab;
            return ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
        }

        // The copy stays inactive, so none of its components wake up until it is instantiated.
        public GameObject CreateClonedPrefab(string name, GameObject baseGameObject)
        {
            bool wasActive = baseGameObject.activeSelf;
            if (wasActive) baseGameObject.SetActive(false);
            var copy = Object.Instantiate(baseGameObject);
            if (wasActive) baseGameObject.SetActive(true);
            copy.name = name;
            return copy;
        }

        public void AddPrefab(CustomPrefab customPrefab)
        {
            _prefabs[customPrefab.Prefab.name] = customPrefab;
            if (ZNetScene.instance) ZNetScene.instance.AddPrefab(customPrefab.Prefab);
        }
    }
}
