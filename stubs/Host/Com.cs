// Stand-in for the host's COM helpers. There is no COM here: a "running application" is a loaded class
// that carries [ProgId] (a stand-in application in stubs/), and dynamic access goes through reflection.
using System;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

        public static object GetActiveObject(string progId)
        {
            var type = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(HostStandIn.HostRuntime.LoadableTypes)
                .FirstOrDefault(t => string.Equals(t.GetCustomAttribute<ProgIdAttribute>()?.Value, progId, StringComparison.OrdinalIgnoreCase));
            if (type == null)
                throw new COMException($"Operation unavailable: {progId} is not running.", MK_E_UNAVAILABLE);
            // Each call builds a new instance of the first matching type. Marshal.GetActiveObject
            // instead returns the instance already registered as running, so no state carries over
            // between calls here.
            return Activator.CreateInstance(type);
        }
    }

    public static class ReflectionDynamicWrapperExtension
    {
        public static dynamic GetReflectionDynamicWrapper(object target)
        {
            return new ReflectionDynamicWrapper(target);
        }

        private class ReflectionDynamicWrapper : DynamicObject
        {
            private const BindingFlags Flags = BindingFlags.Public | BindingFlags.Instance;
            private readonly object target;

            public ReflectionDynamicWrapper(object target)
            {
                this.target = target;
            }

            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = target.GetType().InvokeMember(binder.Name, Flags | BindingFlags.GetProperty | BindingFlags.GetField, null, target, null);
                return true;
            }

            public override bool TrySetMember(SetMemberBinder binder, object value)
            {
                target.GetType().InvokeMember(binder.Name, Flags | BindingFlags.SetProperty | BindingFlags.SetField, null, target, new[] { value });
                return true;
            }

            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                result = target.GetType().InvokeMember(binder.Name, Flags | BindingFlags.InvokeMethod, null, target, args);
                return true;
            }
        }
    }
}
