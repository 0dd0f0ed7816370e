/*
 * Wraps .NET reflection so callers can read and write fields and invoke constructors and methods
 * whatever their access level. Members are looked up on the runtime type of the given instance, or
 * on the given Type.
 */
using System;
using System.Reflection;

namespace CalvoRia.Util
{
    class ReflectionUtils
    {
        /// <summary>
        /// Finds fields declared on or inherited by the runtime type. A private field of a base
        /// class is not found, which leaves field null and makes GetValue throw
        /// NullReferenceException.
        /// </summary>
        public static object GetPrivateField(object instance, String name)
        {
            Type type = instance.GetType();

            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return field.GetValue(instance);
        }

        /// <summary>
        /// The instance only supplies the type to search, since GetValue ignores its object
        /// argument for a static field.
        /// </summary>
        public static object GetPrivateStaticField(object instance, String name)
        {
            Type type = instance.GetType();

            FieldInfo field = type.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return field.GetValue(instance);
        }

        public static void SetPrivateField(object instance, String name, object value)
        {
            Type type = instance.GetType();

            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            field.SetValue(instance, value);
        }

        public static object CallConstructor(Type t, params object[] paramList)
        {
            // Argument types are read from the values themselves, so a null argument throws
            // NullReferenceException at GetType.
            Type[] types = new Type[paramList.Length];
            for (int i = 0; i < paramList.Length; i++)
            {
                types[i] = paramList[i].GetType();
            }

            // When no constructor matches these types, GetConstructor returns null and Invoke
            // throws NullReferenceException.
            ConstructorInfo constructor = t.GetConstructor(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, types, null);

            return constructor.Invoke(paramList);
        }    

        public static object CallPrivateMethod(object instance, String name, params object[] paramList)
        {
            Type t = instance.GetType();
            Type[] types = new Type[paramList.Length];
            for (int i = 0; i < paramList.Length; i++)
            {
                types[i] = paramList[i].GetType();
            }

            // The lookup uses the same runtime-type list, so a missing or mismatched method leaves
            // method null and the call throws.
            MethodInfo method = t.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, types, null);

            return method.Invoke(instance, paramList);
        }

        public static object CallPrivateStaticMethod(Type t, String name, params object[] paramList)
        {
            Type[] types = new Type[paramList.Length];
            for (int i = 0; i < paramList.Length; i++)
            {
                types[i] = paramList[i].GetType();
            }

            MethodInfo method = t.GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, types, null);

            // The target is null because the method is static.
            return method.Invoke(null, paramList);
        }
    }
}
