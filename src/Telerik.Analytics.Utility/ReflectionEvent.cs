using System;
using System.Reflection;

namespace Telerik.Analytics.Utility
{
    // A static event of a framework type found by reflection, so that the library takes no reference to its assembly.
    // Where the type or event can't be had, adding and removing handlers does nothing.
    internal class ReflectionEvent
    {
        public enum AssemblyId
        {
            SystemWindowsForms
        }

        private readonly EventInfo _event;

        public ReflectionEvent(AssemblyId assemblyId, string typeName, string eventName)
        {
            _event = CodeUtil.SafeExpr(() =>
            {
                var type = Type.GetType(QualifiedTypeName(assemblyId, typeName), false);
                return type == null ? null : type.GetEvent(eventName, BindingFlags.Public | BindingFlags.Static);
            }, null);
        }

        public void AddEventHandler(object target, Delegate handler)
        {
            CodeUtil.SafeAction(() =>
            {
                if (_event != null)
                    _event.AddEventHandler(target, handler);
            });
        }

        public void RemoveEventHandler(object target, Delegate handler)
        {
            CodeUtil.SafeAction(() =>
            {
                if (_event != null)
                    _event.RemoveEventHandler(target, handler);
            });
        }

        private static string QualifiedTypeName(AssemblyId assemblyId, string typeName)
        {
            switch (assemblyId)
            {
                case AssemblyId.SystemWindowsForms:
                    return "System.Windows.Forms." + typeName +
                        ", System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";
                default:
                    return typeName;
            }
        }
    }
}
