// Stand-in for MonoMod: DynData reads and writes an object's fields and properties by name.
using System;
using System.Reflection;

namespace MonoMod {
    public class MonoModIgnore : Attribute { }
}

namespace MonoMod.Cil {
    public class ILContext { }
}

namespace MonoMod.Utils {
    public class DynData<T> where T : class {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private readonly T target;
        public DynData(T target) { this.target = target; }
        private MemberInfo Find(string name) {
            for (Type t = typeof(T); t != null; t = t.BaseType) { MemberInfo m = (MemberInfo)t.GetField(name, Flags) ?? t.GetProperty(name, Flags); if (m != null) return m; }
            return null;
        }
        /// <summary>
        /// Names that match no member aren't stored here; MonoMod's DynData keeps such names as
        /// extra per-object data.
        /// </summary>
        public object this[string name] {
            get => Find(name) is FieldInfo f ? f.GetValue(target) : ((PropertyInfo)Find(name)).GetValue(target);
            set { if (Find(name) is FieldInfo f) f.SetValue(target, value); else ((PropertyInfo)Find(name)).SetValue(target, value); }
        }
    }
}
