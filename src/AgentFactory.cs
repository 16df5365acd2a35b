/*
 * Keeps a static registry that maps factory names to concrete AgentFactory subclasses, and hands
 * out fresh instances of them with their registry key written into FactoryName. The registry is
 * filled lazily: the first GetAllRegisteredFactories call scans the loaded assemblies for classes
 * marked with RegisterFactoryAttribute. Each factory instance turns its subclass's list of agent
 * behaviour types into spawned agents. GetAgents reads the team size from GameManager, repeats the
 * type list round-robin until it is full, and clones the given prefab once per agent, adding the
 * chosen component to each clone.
 */
namespace AIGame.Core
{
    using System;
    using UnityEngine;
    using System.Reflection;
    using System.Collections.Generic;

    public abstract class AgentFactory : ScriptableObject
    {
        // A registry mapping strategy keys (as strings) to their factory types (Type)
        private static readonly Dictionary<string, Type> _registeredFactories =
            new Dictionary<string, Type>();

        /// <summary>
        /// A type that does not derive from AgentFactory is logged as an error and the registry is
        /// left unchanged.
        /// </summary>
        public static void RegisterFactory(string name, Type factoryType)
        {
            // Check that factoryType is a valid AgentFactory subtype
            if (!typeof(AgentFactory).IsAssignableFrom(factoryType))
            {
                Debug.LogError($"Type {factoryType.Name} does not inherit from AgentFactory");
                return;
            }

            _registeredFactories[name] = factoryType;
        }

        /// <summary>
        /// Set before scanning starts, so the scan runs at most once even if some assemblies fail
        /// to be read.
        /// </summary>
        private static bool _isInitialized = false;

        /// <summary>
        /// Each call creates new instances. A type that fails to instantiate is logged and left
        /// out, so the array can be shorter than the registry.
        /// </summary>
        public static AgentFactory[] GetAllRegisteredFactories()
        {
            EnsureInitialized();

            var instances = new List<AgentFactory>();
            
            foreach (var kvp in _registeredFactories)
            {
                try
                {
                    var instance = ScriptableObject.CreateInstance(kvp.Value) as AgentFactory;
                    if (instance != null)
                    {
                        // use reflection to set the factory name since the property is auto-implemented
                        typeof(AgentFactory).GetField("<FactoryName>k__BackingField", 
                            BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(instance, kvp.Key);
    
                        instances.Add(instance);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"Failed to create instance of factory {kvp.Value.Name}: {e.Message}");
                }
            }

            return instances.ToArray();
        }

        private static void EnsureInitialized()
        {
            if (_isInitialized) return;
            _isInitialized = true;

            ScanAndRegisterFactories();
        }

        private static void ScanAndRegisterFactories()
        {
            // Only assemblies already loaded at the first scan are seen; anything loaded later
            // must be added through RegisterFactory.
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                try
                {
                    var types = assembly.GetTypes();
                    foreach (var type in types)
                    {
                        // Abstract subclasses are skipped because CreateInstance could not build
                        // them, and concrete ones without the attribute are ignored.
                        if (typeof(AgentFactory).IsAssignableFrom(type) && !type.IsAbstract)
                        {
                            var attr = Attribute.GetCustomAttribute(type, typeof(RegisterFactoryAttribute)) as RegisterFactoryAttribute;
                            if (attr != null)
                            {
                                RegisterFactory(attr.FactoryName, type);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Some assemblies might fail to load types (reflection errors), just log and skip
                    Debug.LogWarning($"Could not scan assembly {assembly.FullName}: {e.Message}");
                }
            }
        }

        [field: SerializeField]
        public string FactoryName { get; private set; }
        
        /// <summary>
        /// Returns all agents or none: a null prefab, an empty type list, any non-BaseAI type or
        /// any failed spawn gives an empty array. An AgentsPerTeam of zero also yields an empty
        /// array.
        /// </summary>
        public BaseAI[] GetAgents(GameObject agentPrefab)
        {
            if (agentPrefab == null)
                return System.Array.Empty<BaseAI>();

            // Total agents to spawn is per team
            int total = GameManager.Instance.AgentsPerTeam;

            // Fixed order of algorithms
            var types = GetAgentTypes();
            if (types == null || types.Length == 0)
            {
                Debug.LogWarning($"{GetType().Name}: GetAgentTypes returned no types; spawning none.");
                return Array.Empty<BaseAI>();
            }

            // Validate all types once
            foreach (var t in types)
            {
                if (t == null || !typeof(BaseAI).IsAssignableFrom(t))
                {
                    Debug.LogError($"{GetType().Name}: Type {(t != null ? t.Name : "null")} does not inherit from BaseAI.");
                    return Array.Empty<BaseAI>();
                }
            }

            // Cycle through the types when the team size exceeds their count
            var assignedTypes = new Type[total];
            // Example: with total 5 and types [A, B], the indices 0..4 map to A, B, A, B, A.
            for (int i = 0; i < total; i++)
            {
                int factoryIndex = i % types.Length;  // wrap per factory list size
                assignedTypes[i] = types[factoryIndex];
            }

            // Instantiate with the assigned types in that exact order
            var agents = new BaseAI[total];
            for (int i = 0; i < total; i++)
            {
                var t = assignedTypes[i];
                try
                {
                    // Every agent gets its own clone of the prefab, and the behaviour component is
                    // added after instantiation.
                    var go = UnityEngine.Object.Instantiate(agentPrefab);
                    agents[i] = go.AddComponent(t) as BaseAI;
                }
                catch (Exception e)
                {
                    Debug.LogError($"{GetType().Name}: Failed to create agent of type {t.Name}: {e.Message}");
                    return Array.Empty<BaseAI>();
                }
            }
    
            return agents;
        }
        
        /// <summary>
        /// The array order decides spawn order; a null entry or a non-BaseAI entry makes GetAgents
        /// spawn nothing.
        /// </summary>
        protected abstract Type[] GetAgentTypes();
    }
}
