using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace FluentStatement.Utilities
{
    /// <summary>
    /// Type tests and member lookups that the expression nodes and the Visitor share.
    /// </summary>
    public static class TypeEx
    {
        /// <summary>
        /// True when a value of type from goes into type to with no conversion node: the same type,
        /// or two reference types with to assignable from from.
        /// </summary>
        public static bool IsSimplyAssignableFrom(Type to, Type from)
        {
            return to == from || (!to.IsValueType && !from.IsValueType && to.IsAssignableFrom(from));
        }

        public static bool IsNullable(this Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
        }

        /// <summary>
        /// The public methods that C# member lookup sees on the type, leaving out those hidden by a
        /// method of the same name and parameter types in a more derived type.
        /// </summary>
        public static MethodInfo[] GetVisibleMethods(this Type type)
        {
            var methods = GetTypeAndBaseInterfaces(type).SelectMany(p => p.GetMethods()).ToArray();
            return methods.Where(m => !methods.Any(p => IsHiddenBy(m, p) && p.GetParameters().Select(q => q.ParameterType).SequenceEqual(m.GetParameters().Select(q => q.ParameterType)))).ToArray();
        }

        /// <summary>
        /// The public properties that C# member lookup sees on the type, leaving out those hidden by
        /// a property of the same name in a more derived type.
        /// </summary>
        public static PropertyInfo[] GetVisibleProperties(this Type type)
        {
            var properties = GetTypeAndBaseInterfaces(type).SelectMany(p => p.GetProperties()).ToArray();
            return properties.Where(m => !properties.Any(p => IsHiddenBy(m, p))).ToArray();
        }

        /// <summary>
        /// The constructed interfaces of the open generic definition that the type implements, the
        /// type itself included when it is one.
        /// </summary>
        public static Type[] GetInterfaces(this Type type, Type genericDefinition)
        {
            return new[] { type }.Concat(type.GetInterfaces()).Where(p => p.IsInterface && p.IsGenericType && p.GetGenericTypeDefinition() == genericDefinition).ToArray();
        }

        public static bool IsExtensionMethodOf(MethodInfo method, Type type)
        {
            var parameters = method.GetParameters();
            return method.IsDefined(typeof(ExtensionAttribute), false) && parameters.Length != 0 && parameters[0].ParameterType.IsAssignableFrom(type);
        }

        public static bool IsAnonymousType(Type type)
        {
            return type.IsDefined(typeof(CompilerGeneratedAttribute), false) && type.Name.Contains("AnonymousType");
        }

        /// <summary>
        /// An interface's members are spread over its base interfaces, so lookup reads them all.
        /// </summary>
        private static IEnumerable<Type> GetTypeAndBaseInterfaces(Type type)
        {
            return type.IsInterface ? new[] { type }.Concat(type.GetInterfaces()) : new[] { type };
        }

        private static bool IsHiddenBy(MemberInfo member, MemberInfo other)
        {
            return other.Name == member.Name && other.DeclaringType != member.DeclaringType && member.DeclaringType.IsAssignableFrom(other.DeclaringType);
        }
    }
}
