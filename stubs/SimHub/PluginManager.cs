// Stand-in for SimHub (the host program): the property registry and the mappable button actions
// that a plug-in registers with the host.
using System;
using System.Collections.Generic;

namespace SimHub.Plugins
{
    public class PluginManager
    {
        private readonly Dictionary<string, Func<object>> properties = new Dictionary<string, Func<object>>();

        public void AttachDelegate<T>(string name, Type owner, Func<T> getter)
        {
            lock (properties) properties[name] = () => getter();
        }

        public void DetachDelegate(string name, Type owner)
        {
            lock (properties) properties.Remove(name);
        }

        /// <summary>Current value of the delegate attached under this name; null when none is.</summary>
        public object GetPropertyValue(string name)
        {
            Func<object> getter;
            lock (properties)
                if (!properties.TryGetValue(name, out getter)) return null;
            return getter();
        }
    }

    public enum PressType
    {
        MouseClick
    }

    /// <summary>An action a user can map to a control; the host starts it when the control is pressed.</summary>
    public class DynamicButtonAction
    {
        private Action<PluginManager, string> start;

        public DynamicButtonAction(string name, PressType pressType, bool repeat)
        {
            Name = name;
            PressType = pressType;
        }

        public string Name { get; }
        public PressType PressType { get; }

        public void SetActionStartDelegate(Action<PluginManager, string> action)
        {
            start = action;
        }

        /// <summary>What the host does when the mapped control named inputName is pressed.</summary>
        public void Start(PluginManager pluginManager, string inputName)
        {
            start?.Invoke(pluginManager, inputName);
        }
    }
}
