// Stand-in for the outside Lua reading library: MoonSharp parses one Lua table constructor, and
// the tables are mapped onto .NET types by reflection.
using MoonSharp.Interpreter;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Lua
{
    public class LuaSerializer
    {
        public T Deserialize<T>(string text)
        {
            var value = new Script(CoreModules.None).DoString("return " + text);
            return (T)Convert(value, typeof(T));
        }

        private static object Convert(DynValue value, Type type)
        {
            if (value == null || value.IsNil())
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }

            var underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null)
            {
                return Convert(value, underlying);
            }
            if (type == typeof(string))
            {
                return value.CastToString();
            }
            if (type == typeof(bool))
            {
                return value.CastToBool();
            }
            if (type.IsEnum)
            {
                return value.Type == DataType.String
                    ? Enum.Parse(type, value.String, true)
                    : Enum.ToObject(type, (long)value.Number);
            }
            if (type.IsPrimitive || type == typeof(decimal))
            {
                return System.Convert.ChangeType(value.CastToNumber() ?? 0, type);
            }
            if (value.Type != DataType.Table)
            {
                throw new InvalidCastException(String.Format("Lua {0} cannot be read as {1}", value.Type, type.Name));
            }

            var table = value.Table;
            if (type.IsArray)
            {
                var items = Sequence(table, type.GetElementType());
                var array = Array.CreateInstance(type.GetElementType(), items.Count);
                items.CopyTo(array, 0);
                return array;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in Sequence(table, type.GetGenericArguments()[0]))
                {
                    list.Add(item);
                }
                return list;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var dict = (IDictionary)Activator.CreateInstance(type);
                var valueType = type.GetGenericArguments()[1];
                foreach (var pair in table.Pairs)
                {
                    dict[pair.Key.CastToString()] = Convert(pair.Value, valueType);
                }
                return dict;
            }

            var result = Activator.CreateInstance(type);
            foreach (var member in type.GetMembers(BindingFlags.Public | BindingFlags.Instance))
            {
                var property = member as PropertyInfo;
                var field = member as FieldInfo;
                if ((property == null || !property.CanWrite) && field == null)
                {
                    continue;
                }
                var attribute = member.GetCustomAttribute<LuaMemberAttribute>();
                var entry = table.Get(attribute?.Name ?? member.Name);
                if (entry.IsNil())
                {
                    continue;
                }
                if (property != null)
                {
                    property.SetValue(result, Convert(entry, property.PropertyType));
                }
                else
                {
                    field.SetValue(result, Convert(entry, field.FieldType));
                }
            }
            return result;
        }

        /// <summary>
        /// The numbered entries of a table in key order, whether written as a list or as [n] = keys.
        /// </summary>
        private static IList Sequence(Table table, Type elementType)
        {
            return table.Pairs
                .Where(pair => pair.Key.Type == DataType.Number)
                .OrderBy(pair => pair.Key.Number)
                .Select(pair => Convert(pair.Value, elementType))
                .ToList();
        }
    }
}
