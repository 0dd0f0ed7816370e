using System;
using System.Reflection;

namespace CalvoRia.Util
{
    /// <summary>
    /// ReflectionUtils
    /// </summary>
    internal class ReflectionUtils
    {
        /// <summary>
        /// Gets the value of non-static private field
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static object GetPrivateField(object instance, string name)
        {
            // The field is looked up on the runtime type of instance only, so private fields
            // declared on a base class are not found, and fi is null for them.
            Type t = instance.GetType();
            FieldInfo fi = t.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

            return fi.GetValue(instance);
        }

        /// <summary>
        /// Gets the value of private static field
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static object GetPrivateStaticField(object instance, string name)
        {
            // This takes the static field from the runtime type of instance. The instance argument
            // passed to GetValue is ignored for static fields.
            Type t = instance.GetType();
            FieldInfo fi = t.GetField(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);

            return fi.GetValue(instance);
        }

        /// <summary>
        /// Set the value of non-static private field
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static void SetPrivateField(object instance, string name, object value)
        {
            Type t = instance.GetType();
            FieldInfo fi = t.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

            fi.SetValue(instance, value);
        }

        /// <summary>
        /// Calls constructor of the specified type with specified parameter
        /// </summary>
        /// <param name="t"></param>
        /// <param name="paramList"></param>
        /// <returns></returns>
        public static object CallConstructor(Type t, params object[] paramList)
        {
            // we do that in order to match object types, runtime must be able to convert back from int (which is proper Type) to basic int type 
            Type[] typeList = new Type[paramList.Length];
            for (int i = 0; i < paramList.Length; i++)
            {
                typeList[i] = paramList[i].GetType();
            }

            // GetConstructor returns null when no signature matches, and in that case Invoke fails
            // with NullReferenceException.
            ConstructorInfo ci = t.GetConstructor(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeList, null);

            return ci.Invoke(paramList);
        }

        /// <summary>
        /// Call to private method
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="name"></param>
        /// <param name="paramList"></param>
        /// <returns></returns>
        public static object CallPrivateMethod(object instance, string name, params object[] paramList)
        {
            Type t = instance.GetType();

            // we do that in order to match object types, runtime must be able to convert back from int (which is proper Type) to basic int type 
            Type[] typeList = new Type[paramList.Length];
            for (int i = 0; i < paramList.Length; i++)
            {
                typeList[i] = paramList[i].GetType();
            }

            // The method is looked up by name plus the exact runtime argument types, so a method
            // declared with a base type or interface parameter is not matched and mi is null.
            MethodInfo mi = t.GetMethod(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeList, null);

            return mi.Invoke(instance, paramList);
        }

        public static object CallPrivateStaticMethod(Type t, string name, params object[] paramList)
        {
            // we do that in order to match object types, runtime must be able to convert back from int (which is proper Type) to basic int type 
            Type[] typeList = new Type[paramList.Length];
            for (int i = 0; i < paramList.Length; i++)
            {
                typeList[i] = paramList[i].GetType();
            }

            // Null is passed as the target because the method is static.
            MethodInfo mi = t.GetMethod(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic, null, typeList, null);

            return mi.Invoke(null, paramList);
        }

        public ReflectionUtils()
        {
        }
    }
}
