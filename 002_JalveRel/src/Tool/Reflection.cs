/*
 * Reaches members of objects through reflection by walking the runtime type and then each base
 * type, searching only the members each level declares itself. FindProperty and FindField do the
 * lookup. The Get and Set methods add null checks around them, and the two Show methods log every
 * property or field value of each level through Notify.Info.
 */
using System;
using System.Reflection;

namespace JalveRel.Tool
{
    /// <summary>
    /// Reads and writes members of the framework objects the hooks receive, public or not,
    /// declared or inherited. A null target or a missing member gives null, so calls chain.
    /// </summary>
    public static class Reflection
    {
        /// <summary>
        /// DeclaredOnly combined with the explicit walk up BaseType is what finds private members
        /// of base classes, which a single lookup on the derived type would not return.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;

        private static PropertyInfo FindProperty(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                foreach (PropertyInfo p in type.GetProperties(Flags))
                {
                    // Indexers are skipped, and the first match from the most derived level wins,
                    // so a property that a derived class redeclares is the one returned.
                    if (p.Name == name && p.GetIndexParameters().Length == 0) return p;
                }
            }
            return null;
        }

        private static FieldInfo FindField(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                // Fields are looked up by name on each level; a field redeclared in a derived
                // class hides the base one here as well.
                FieldInfo f = type.GetField(name, Flags);
                if (f != null) return f;
            }
            return null;
        }

        public static object GetProperty(object target, string name)
        {
            if (target == null) return null;
            PropertyInfo p = FindProperty(target.GetType(), name);
            // A write-only property returns null, just as a missing one does, so a caller cannot
            // tell either from a property whose value is null.
            if (p == null || !p.CanRead) return null;
            return p.GetValue(target, null);
        }

        public static object GetField(object target, string name)
        {
            if (target == null) return null;
            FieldInfo f = FindField(target.GetType(), name);
            return f == null ? null : f.GetValue(target);
        }

        public static void SetProperty(object target, string name, object value)
        {
            if (target == null) return;
            PropertyInfo p = FindProperty(target.GetType(), name);
            // A missing or read-only property is skipped and nothing is written.
            if (p != null && p.CanWrite) p.SetValue(target, value, null);
        }

        public static void ShowProperties(object target)
        {
            if (target == null) return;
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                foreach (PropertyInfo p in type.GetProperties(Flags))
                {
                    if (p.GetIndexParameters().Length > 0) continue;
                    object value;
                    // A getter that throws is logged under its exception type name, and the walk
                    // goes on.
                    try { value = p.GetValue(target, null); }
                    catch (Exception ex) { value = ex.GetType().Name; }
                    Notify.Info(string.Format("property {0}.{1} = {2}", type.FullName, p.Name, value));
                }
            }
        }

        public static void ShowFields(object target)
        {
            if (target == null) return;
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                foreach (FieldInfo f in type.GetFields(Flags))
                {
                    // Each field is logged under the level that declares it, so a base class's
                    // private field appears with the base's name.
                    Notify.Info(string.Format("field {0}.{1} = {2}", type.FullName, f.Name, f.GetValue(target)));
                }
            }
        }
    }
}
