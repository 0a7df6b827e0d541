// Stands in for the game's code: ServiceLocator, where the game's services are registered and found.
using System;
using System.Collections.Generic;

/// <summary>Registry of the game's services by type.</summary>
public static class ServiceLocator
{
    static readonly Dictionary<Type, object> s_services = new Dictionary<Type, object>();

    // A reset of the engine's world starts with no services.
    static ServiceLocator() { UnityEngine.EngineLoop.Resetting += Clear; }

    /// <summary>The service registered as <typeparamref name="T"/>, or null when none is (or it was destroyed).</summary>
    public static T GetService<T>() where T : class
    {
        if (!s_services.TryGetValue(typeof(T), out object service)) return null;
        if (service is UnityEngine.Object unityObject && unityObject == null)
        {
            s_services.Remove(typeof(T));
            return null;
        }
        return (T)service;
    }

    public static void RegisterService<T>(T service) where T : class
    {
        if (service == null) throw new ArgumentNullException(nameof(service));
        s_services[typeof(T)] = service;
    }

    /// <summary>Forgets every service (a new world starts empty).</summary>
    public static void Clear() { s_services.Clear(); }
}
