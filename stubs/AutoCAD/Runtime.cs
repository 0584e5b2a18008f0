// Stand-in for the AutoCAD runtime API (Autodesk.AutoCAD.Runtime): the extension application entry
// point and the attributes the host reads to find it and the plug-in's commands.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    [Flags]
    public enum CommandFlags { UsePickSet = 1 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }
}
