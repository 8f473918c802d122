// Stand-in for the agent framework that loads plug-ins (not served by any registry): the types the
// plug-in calls, with only the members it calls. The agent itself is stood in for by StubAgent.
using System;

namespace Torritix.Client.Framework.Common
{
    public interface ILog
    {
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message);
        void Trace(string message);
    }

    public class EventManagerArgs : EventArgs
    {
        public object Tag { get; set; }
    }

    public class AgentPluginInfo
    {
        public Guid PluginGuid { get; set; }
        public string PluginName { get; set; }
        public string PluginDescription { get; set; }
        public string PluginVersion { get; set; }
    }

    /// <summary>
    /// Base of every plug-in; the host calls Start and Stop.
    /// </summary>
    public abstract class BaseAgentPlugin
    {
        protected readonly ILog Log;

        protected BaseAgentPlugin(Interfaces.IAgent agent, string logId)
        {
            Log = agent.CreateLogger(logId, GetType());
        }

        public abstract AgentPluginInfo GetAgentPluginInfo();

        protected abstract void OnPluginStarting();

        protected abstract void OnPluginStopping();

        public void Start() => OnPluginStarting();

        public void Stop() => OnPluginStopping();
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    public enum ViewFilter
    {
        None
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string guid, string name)
        {
            Guid = guid;
            Name = name;
        }

        public string Guid { get; }
        public string Name { get; }
        public string Version { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PolicyAttribute : Attribute
    {
        public PolicyAttribute(string id) => Id = id;

        public string Id { get; }
        public ViewFilter Filter { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PolicyPropertyAttribute : Attribute
    {
        public PolicyPropertyAttribute(string id) => Id = id;

        public string Id { get; }
        public ViewFilter Filter { get; set; }
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    using Torritix.Client.Framework.Common;

    public interface IAgent
    {
        string ProductName { get; }
        string AgentDataDirectory { get; }
        ILog CreateLogger(string logId, Type type);
        void RegisterForEvent(string eventId, EventHandler<EventManagerArgs> handler);
        object FindPluginByType(Type type);
        void NotifyPluginStateChanged();
    }
}

namespace Torritix.Client.Framework.Helper
{
    public static class ValidationUtils
    {
        public static void ThrowIfArgumentNull(object argument, string name)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }
}
