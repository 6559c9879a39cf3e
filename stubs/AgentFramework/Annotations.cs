// Stand-in for the agent framework's plugin annotations (Torritix.Client.Framework.Common.Annotations).
using System;

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute(string guid, string name) : Attribute
    {
        public string Guid { get; } = guid;
        public string Name { get; } = name;
        public string Version { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PluginRequiresAttribute : Attribute
    {
        public string Id { get; set; }
        public string Version { get; set; }
    }
}
