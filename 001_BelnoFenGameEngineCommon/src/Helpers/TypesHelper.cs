/*
 * Reflection helpers that reset and rerun the static state of a set of types, find types by name,
 * and walk a type's inheritance chain to gather fields and methods. ClearStaticFields and
 * ReconstructStaticFields share one filter that keeps classes and structs other than enums and
 * names starting with '<', then set non-constant static fields to null; the latter also reruns
 * each type initializer, or on its first pass only triggers them through ConstructStaticClasses.
 * Each bulk pass is timed with DebugStopwatchSection. The hierarchy walkers stop before
 * System.Object and differ in how they treat names repeated in base types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace BelnoFen.GameEngine.Common.Helpers
{
    public static class TypesHelper
    {
        /// <summary>
        /// Maps a full type name to the type found for it, null included for names no loaded
        /// assembly resolved; access is guarded by locking the dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();

        public static void ClearStaticFields(IEnumerable<Type> types, string message)
        {
            // Interfaces and enums are dropped, and so are types without a full name or whose name
            // starts with '<'; ToList makes the filter run once rather than on every enumeration.
            types = types.Where(t =>
                                {
                                    if (!(t.IsClass || t.IsValueType) || t.IsEnum)
                                    {
                                        return false;
                                    }

                                    var fullName = t.FullName;
                                    if (fullName == null || fullName[0] == '<')
                                    {
                                        // anonymous types
                                        return false;
                                    }

                                    return true;
                                })
                         .ToList();

            using (new DebugStopwatchSection("Clearing static fields - " + message))
            {
                // clear each static field
                foreach (var type in types)
                {
                    if (type.ContainsGenericParameters)
                    {
                        // we cannot clear static fields for generic type definitions 
                        continue;
                    }

                    // Public and non-public static fields are both reached, readonly ones
                    // included; inherited static fields are not, since FlattenHierarchy is not
                    // requested.
                    foreach (var field in type.GetFields(
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        // WARNING: make sure the field is properly reset
                        if (field.IsLiteral)
                        {
                            // this is a constant
                            continue;
                        }

                        var fieldType = field.FieldType;
                        // Primitive-typed fields such as int or bool keep their values here, as do
                        // fields typed by an open generic parameter; everything else, structs and
                        // strings included, is passed to SetValue(null, null).
                        if (fieldType.IsGenericParameter || fieldType.ContainsGenericParameters || fieldType.IsPrimitive)
                        {
                            // do not nulify primitive types
                            continue;
                        }

                        field.SetValue(null, null);
                    }
                }
            }
        }

        public static void ConstructStaticClasses(IEnumerable<Type> types, string message)
        {
            using (new DebugStopwatchSection("(Re)constructing static classes - " + message))
            {
                // re-initialize all static constructors
                foreach (var type in types)
                {
                    try
                    {
                        // RuntimeHelpers.RunClassConstructor runs a type initializer at most once
                        // per AppDomain, so already initialized types are left as they are; a
                        // throwing initializer is logged and the loop moves on to the next type.
                        RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                    }
                    catch (Exception ex)
                    {
                        Global.Logger.WriteException(
                            ex,
                            "Exception during call of the class constructor: " + type.FullName);
                    }
                }
            }
        }

        public static Type FindType(string typeName)
        {
            Type type;

            // The whole lookup, including the assembly scan on a miss, runs under the lock, so
            // concurrent callers wait for each other.
            lock (typeCache)
            {
                if (!typeCache.TryGetValue(typeName, out type))
                {
                    // Assemblies are tried in the order GetAssemblies returns them and the first
                    // match wins; Assembly.GetType needs the namespace-qualified name.
                    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        type = assembly.GetType(typeName);
                        if (type != null)
                        {
                            break;
                        }
                    }

                    // A miss is stored as null as well, so the assemblies are scanned at most once
                    // per name.
                    typeCache[typeName] = type;
                }
            }

            return type;
        }

        public static FieldInfo GetFieldInSelfAndParent(
            this Type type,
            string fieldName,
            BindingFlags bindingFlags)
        {
            // Searches the type itself first, then each base type, and returns the first field
            // with that name; System.Object is never searched, and null comes back when no type in
            // the chain has it or when type is null.
            while (type != typeof(object) && type != null)
            {
                var fieldInfo = type.GetField(fieldName, bindingFlags);
                if (fieldInfo != null)
                {
                    return fieldInfo;
                }

                type = type.BaseType;
            }

            return null;
        }

        /// <summary>
        /// Should be done without flatten hierarchy as conflicts sometimes arise (if two subclasses have fields with the same name).
        /// In such cases some fields are replaced with wrong values.
        /// Also DO NOT call child field's setter if the parent field (probably readonly) has the same name!
        /// </summary>
        public static Dictionary<string, FieldInfo>.ValueCollection GetFieldsInSelfAndParent(
            this Type type,
            BindingFlags bindingFlags)
        {
            // ensure there will be no duplicates; information from derrived class has higher priority
            var result = new Dictionary<string, FieldInfo>();

            while (type != typeof(object) && type != null)
            {
                var fieldsInfos = type.GetFields(bindingFlags);
                foreach (var fieldInfo in fieldsInfos)
                {
                    // Because the walk starts at the most derived type, the first level that
                    // reports a name keeps it, so a derived field hides a base field of the same
                    // name.
                    if (result.ContainsKey(fieldInfo.Name))
                    {
                        // already contains, probably to due to overriding so we have to skip this one
                        continue;
                    }

                    result.Add(fieldInfo.Name, fieldInfo);
                }

                type = type.BaseType;
            }

            return result.Values;
        }

        /// <summary>
        /// Get fields in the same order as in source file (first-met first)
        /// Should be done without flatten hierarchy as conflicts sometimes arise (if two subclasses have fields with the same name).
        /// In such cases some fields are replaced with wrong values.
        /// Also DO NOT call child field's setter if the parent field (probably readonly) has the same name!
        /// </summary>
        public static List<FieldInfo> GetFieldsInSelfAndParentAsList(this Type type, BindingFlags bindingFlags)
        {
            // FlattenHierarchy is rejected because the method walks the chain itself and adds
            // DeclaredOnly, so each field is collected once, from the type that declares it.
            if ((bindingFlags & BindingFlags.FlattenHierarchy) == BindingFlags.FlattenHierarchy)
            {
                throw new Exception("Incompatible binding flags");
            }

            // ensure not to include parent's fields
            bindingFlags |= BindingFlags.DeclaredOnly;
            var fields = new List<FieldInfo>();

            while (type != typeof(object) && type != null)
            {
                var fieldsInfos = type.GetFields(bindingFlags);
                foreach (var fieldInfo in Enumerable.Reverse(fieldsInfos))
                {
                    fields.Add(fieldInfo);
                }

                type = type.BaseType;
            }

            // Fields are collected from the most derived type up, each type's own backwards, and
            // reversing puts the topmost base type's fields first and the starting type's own
            // fields last, each type's in source order.
            fields.Reverse();
            return fields;
        }

        /// <summary>
        /// Get methods in the same order as in source file (first-met first)
        /// Should be done without flatten hierarchy as conflicts sometimes arise (if two subclasses have methods with the same name).
        /// In such cases some methods might be overriden with wrong parents methods.
        /// </summary>
        public static List<MethodInfo> GetMethodsInSelfAndParentTypes(
            this Type type,
            BindingFlags bindingFlags)
        {
            // With the same rejection and DeclaredOnly rule, a method overridden in a subclass
            // appears once for the base type and once for the subclass, never merged by name.
            if ((bindingFlags & BindingFlags.FlattenHierarchy) == BindingFlags.FlattenHierarchy)
            {
                throw new Exception("Incompatible binding flags");
            }

            // ensure not to include parent's methods
            bindingFlags |= BindingFlags.DeclaredOnly;
            var methods = new List<MethodInfo>();

            while (type != typeof(object) && type != null)
            {
                var methodsInfos = type.GetMethods(bindingFlags);
                foreach (var methodInfo in Enumerable.Reverse(methodsInfos))
                {
                    methods.Add(methodInfo);
                }

                type = type.BaseType;
            }

            // As with fields: base types first, each type's methods in source order.
            methods.Reverse();
            return methods;
        }

        public static bool IsDelegate(this Type type)
        {
            // A delegate type derives directly from MulticastDelegate, so Action passes, while
            // MulticastDelegate itself fails because its base type is Delegate.
            return !type.IsValueType && typeof(MulticastDelegate).IsAssignableFrom(type.BaseType);
        }

        public static bool IsStruct(this Type type)
        {
            // True only for non-primitive, non-enum value types: int and an enum fail, while
            // DateTime or decimal pass.
            return type.IsValueType && !type.IsPrimitive && !type.IsEnum;
        }

        public static Dictionary<string, string> ObjectToDictionary(object obj)
        {
            var result = new Dictionary<string, string>();
            // A null object yields an empty dictionary rather than an error.
            if (obj == null)
            {
                return result;
            }

            var properties = obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var p in properties)
            {
                var value = p.GetValue(obj, null);
                // Strings are kept as they are; other values go through Convert.ToString, which
                // turns null into an empty string.
                var s = value as string ?? Convert.ToString(value);
                result.Add(p.Name, s);
            }

            return result;
        }

        public static void ReconstructStaticFields(
            IEnumerable<Type> types,
            bool areClassesWereConstructed,
            string message)
        {
            types = types.Where(t =>
                                {
                                    if (!(t.IsClass || t.IsValueType) || t.IsEnum)
                                    {
                                        return false;
                                    }

                                    var fullName = t.FullName;
                                    if (fullName == null || fullName[0] == '<')
                                    {
                                        // anonymous types
                                        return false;
                                    }

                                    return true;
                                })
                         .ToList();

            // On the first pass the fields are left untouched and the initializers are only
            // triggered through RunClassConstructor; later passes null the fields and invoke each
            // initializer directly.
            if (!areClassesWereConstructed)
            {
                // first time all static constructors are called!
                ConstructStaticClasses(types, message);
                return;
            }

            // reset static fields to their initial state
            using (new DebugStopwatchSection("Reconstructing static fields - " + message))
            {
                foreach (var type in types)
                {
                    if (type.ContainsGenericParameters)
                    {
                        // we cannot clear static fields for generic type definitions 
                        continue;
                    }

                    foreach (var field in type.GetFields(
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        // WARNING: make sure the field is properly reset
                        if (field.IsLiteral)
                        {
                            // this is a constant
                            continue;
                        }

                        var fieldType = field.FieldType;

                        // Unlike ClearStaticFields, primitive-typed fields are not skipped here,
                        // so they also go through SetValue(null, null) before the initializer
                        // runs.
                        if (fieldType.IsGenericParameter || fieldType.ContainsGenericParameters)
                        {
                            continue;
                        }

                        // Fields are nulled before the static constructor is invoked through
                        // reflection, which runs it again even though the runtime already ran it
                        // once; a type without one keeps the nulls, and an exception from Invoke
                        // is not caught, so it ends the pass for the remaining types.
                        field.SetValue(null, null);
                    }

                    // call the class constructor using instance null
                    type.TypeInitializer?.Invoke(null, null);
                }
            }
        }
    }
}
