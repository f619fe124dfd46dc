using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace SelnoVan.ValheimSpawner
{
    public sealed partial class ValheimSpawnerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Reads a field or, failing that, a parameterless property by name. AccessTools walks the
        /// base types, so private members declared on a parent class (Character's fields on a
        /// Player) are found too. A null target, a missing member or a getter that throws gives
        /// null.
        /// </summary>
        private static object ReadMember(object target, string name)
        {
            if (target == null || string.IsNullOrEmpty(name)) return null;
            try
            {
                Type type = target.GetType();
                FieldInfo field = AccessTools.Field(type, name);
                if (field != null) return field.GetValue(target);
                PropertyInfo property = AccessTools.Property(type, name);
                if (property != null && property.CanRead && property.GetIndexParameters().Length == 0) return property.GetValue(target, null);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// An int member, with other whole-number types widened or narrowed; anything else
        /// (missing, null, not a number) gives the fallback.
        /// </summary>
        private static int ReadIntMember(object target, string name, int fallback)
        {
            object value = ReadMember(target, name);
            if (value is int number) return number;
            if (value is short || value is long || value is byte || value is ushort || value is uint || value is sbyte)
            {
                try { return Convert.ToInt32(value); } catch { }
            }
            return fallback;
        }

        /// <summary>
        /// A float member (a double or int member is converted). Missing members read as 0.
        /// </summary>
        private static float ReadFloatMember(object target, string name) => AsFloat(ReadMember(target, name));

        private static float AsFloat(object value)
        {
            if (value is float single) return single;
            if (value is double wide) return (float)wide;
            if (value is int number) return number;
            return 0f;
        }

        /// <summary>
        /// Calls a parameterless method that returns a float (GetMaxAdrenaline, GetStamina…). A
        /// missing method, another return type or a throwing call reads as 0, which the callers
        /// treat as "unknown".
        /// </summary>
        private static float ReadFloatMethod(object target, string name)
        {
            if (target == null || string.IsNullOrEmpty(name)) return 0f;
            try
            {
                MethodInfo method = AccessTools.Method(target.GetType(), name, Type.EmptyTypes);
                if (method != null && !method.IsStatic) return AsFloat(method.Invoke(target, null));
            }
            catch { }
            return 0f;
        }

        /// <summary>
        /// Calls an instance method that takes exactly one float (AddAdrenaline, AddStamina…). The
        /// result says whether the call happened without throwing.
        /// </summary>
        private static bool TryInvokeFloat(object target, string name, float argument)
        {
            if (target == null || string.IsNullOrEmpty(name)) return false;
            try
            {
                MethodInfo method = AccessTools.Method(target.GetType(), name, new[] { typeof(float) });
                if (method == null || method.IsStatic) return false;
                method.Invoke(target, new object[] { argument });
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Calls a parameterless bool method (IsPlayer, IsTamed…). False means it could not be
        /// read, and value is then false as well.
        /// </summary>
        private static bool TryReadBooleanMethod(object target, string name, out bool value)
        {
            value = false;
            if (target == null || string.IsNullOrEmpty(name)) return false;
            try
            {
                MethodInfo method = AccessTools.Method(target.GetType(), name, Type.EmptyTypes);
                if (method == null || method.IsStatic || method.ReturnType != typeof(bool)) return false;
                value = (bool)method.Invoke(target, null);
                return true;
            }
            catch { value = false; return false; }
        }

        private static bool TrySetBoolMember(object target, string name, bool value) => TrySetMember(target, name, value, typeof(bool));

        private static bool TrySetFloatMember(object target, string name, float value) => TrySetMember(target, name, value, typeof(float));

        /// <summary>
        /// Assigns a reference-typed field or property; null clears it. A value whose type does
        /// not fit the member is refused rather than converted.
        /// </summary>
        private static bool TrySetReferenceMember(object target, string name, object value) => TrySetMember(target, name, value, null);

        /// <summary>
        /// Shared writer: a field first, then a property with a setter. With an exact type the
        /// member must have that type; without one the member must be a reference type that the
        /// value fits.
        /// </summary>
        private static bool TrySetMember(object target, string name, object value, Type exactType)
        {
            if (target == null || string.IsNullOrEmpty(name)) return false;
            try
            {
                Type type = target.GetType();
                FieldInfo field = AccessTools.Field(type, name);
                if (field != null)
                {
                    if (field.IsLiteral || !MemberAccepts(field.FieldType)) return false;
                    field.SetValue(target, value);
                    return true;
                }
                PropertyInfo property = AccessTools.Property(type, name);
                if (property == null || !property.CanWrite || property.GetIndexParameters().Length != 0 ||
                    !MemberAccepts(property.PropertyType)) return false;
                property.SetValue(target, value, null);
                return true;
            }
            catch { return false; }

            bool MemberAccepts(Type memberType)
            {
                if (exactType != null) return memberType == exactType;
                return !memberType.IsValueType && (value == null || memberType.IsInstanceOfType(value));
            }
        }
    }
}
