// Stand-in for the framework's state reflection (Intel.DAL.Common.IState.Lib): builds an object from a definitions
// node, each [IStateReflect] member from the node's tag of that name, else from the text of its child of that name.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Intel.DAL.Common.IState.Lib
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field | AttributeTargets.Property)]
    public class IStateReflectAttribute : Attribute
    {
    }

    public static class IStateReflector
    {
        public static object CreateObject(IStateNav nav, Type type)
        {
            object obj = Activator.CreateInstance(type, true);
            foreach (MemberInfo member in type.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.IsDefined(typeof(IStateReflectAttribute))))
            {
                string strText;
                if (!nav.TryGetTagValue(member.Name, out strText))
                {
                    IStateNav child = nav.Clone();
                    strText = child.MoveToChild(member.Name) ? ((StateVertex)child.Vertex).Text : null;
                }
                if (strText == null)
                {
                    continue;
                }

                FieldInfo field = member as FieldInfo;
                PropertyInfo property = member as PropertyInfo;
                if (field != null)
                {
                    field.SetValue(obj, _Convert(strText, field.FieldType));
                }
                else if (property != null && property.CanWrite)
                {
                    property.SetValue(obj, _Convert(strText, property.PropertyType));
                }
            }
            return obj;
        }

        private static object _Convert(string strText, Type type)
        {
            return type.IsEnum
                ? Enum.Parse(type, strText.Trim(), true)
                : Convert.ChangeType(strText, type, CultureInfo.InvariantCulture);
        }
    }
}
