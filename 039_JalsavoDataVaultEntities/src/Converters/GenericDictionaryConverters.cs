using Newtonsoft.Json;
using Jalsavo.DataVault.Entities.Base.Helpers;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Tuples;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Jalsavo.DataVault.Entities.Converters;

public static class GenericDictionaryConverters
{
	/// <summary>
	/// Convenience extension to get the dictionary specifically.
	/// </summary>
	public static Dictionary<string, object> ToDictionary(this MeasurementComponentGenericDto dto)
	{
		return ToDictionaryFromObject(dto);
	}

	/// <summary>
	/// Convenience extension to get the dictionary specifically.
	/// </summary>
	public static Dictionary<string, object> ToDictionary(this MeasurementComponentMetaTupleGenericDto dto)
	{
		return ToDictionaryFromObject(dto);
	}

	/// <summary>
	/// Primary function for serizalizing an object to dictionary form.
	/// </summary>
	private static Dictionary<string, object> ToDictionaryFromObject(object dto)
	{
		if (dto == null)
		{
			return null;
		}

		var dict = new Dictionary<string, object>();
		var properties = dto.GetType().GetProperties();
		foreach (var property in properties)
		{
			// Newtonsoft's JsonIgnore is honoured here too, so ignored properties never reach the
			// map. Keys are lower camel case.
			var jsonDoNotSerialize = property.IsDefined(typeof(JsonIgnoreAttribute), inherit: true);
			if (jsonDoNotSerialize)
			{
				continue;
			}

			var propertyValue = property.GetValue(dto);
			var declaredType = property.PropertyType;
			var propertyName = StringHelpers.ToLowerCamelCase(property.Name);
			dict[propertyName] = ProcessValue(propertyValue, declaredType);
		}

		return dict;
	}

	/// <summary>
	/// If we're about to serialize this type, it needs an explicit instruction on how to serialize it.
	/// Array would serialize as a dictionary unless told otherwise.
	/// </summary>
	private static object ProcessValue(object value, Type declaredType = null)
	{
		if (value == null)
		{
			return null;
		}

		// List and dictionary items have no declared type, so their runtime type is used.
		declaredType ??= value.GetType();
		var t = value.GetType();
		// Only the declared type decides here. An array in an array-typed property is stored
		// untouched, but one held in an object property goes through ProcessList. This must
		// precede the IList check, since arrays implement IList.
		if (declaredType != null && declaredType.IsArray && !declaredType.IsGenericType)
		{
			return value;
		}
		if (value is Enum eVal)
		{
			// convert to camel case
			return StringHelpers.ToLowerCamelCase(eVal.ToString());
		}
		if (value is IDictionary dictVal)
		{
			return ProcessDictionary(dictVal);
		}
		if (value is IList listVal)
		{
			return ProcessList(listVal);
		}
		if (value is IMeasurementData mVal)
		{
			var r = ToDictionaryFromObject(mVal);
			// FromDictionary looks this short name up by Name in the DTO assembly to pick the
			// concrete type, so renamed or duplicate names won't read back.
			r["class"] = t.Name;
			return r;
		}
		if (value is DateTimeOffset dtoVal)
		{
			// Stored as UTC in round-trip form; the original offset is lost.
			return dtoVal.ToUniversalTime().ToString("o");
		}
		if (value is DateTime dtVal)
		{
			return dtVal.ToUniversalTime().ToString("o");
		}
		if (value is TimeSpan tsVal)
		{
			return tsVal.ToString("c");
		}

		if (value is string a)
		{
			return a;
		}

		// primitives, decimal, guid and any remaining class instances
		if (t.IsPrimitive || value is decimal || value is Guid)
		{
			return value;
		}

		return ToDictionaryFromObject(value);
	}

	private static List<object> ProcessList(IList list)
	{
		var list2 = new List<object>(list.Count);
		foreach (var item in list)
		{
			list2.Add(ProcessValue(item));
		}

		return list2;
	}

	private static Dictionary<object, object> ProcessDictionary(IDictionary dict)
	{
		var dict2 = new Dictionary<object, object>();
		foreach (DictionaryEntry entry in dict)
		{
			dict2[entry.Key] = ProcessValue(entry.Value);
		}

		return dict2;
	}

	/// <summary>
	/// Converts a dictionary into an object of the given type.
	/// The sole entry point to the internal recursion call below.
	/// </summary>
	public static object FromDictionary(Dictionary<string, object> dict, Type targetType)
	{
		// Interfaces and abstract types map to a concrete DTO. An unmapped one yields null, so the
		// property is set to null.
		targetType = ResolveConcreteType(targetType);
		if (dict == null || targetType == null)
		{
			return null;
		}

		// targetType needs a public parameterless constructor.
		var obj = Activator.CreateInstance(targetType);
		var properties = targetType.GetProperties();

		// Special case: if we are deserializing a DTO with a 'Type' property,
		// ensure it matches the dictionary 'type' before doing anything else.
		if (obj is MeasurementComponentGenericDto dto && dict.TryGetValue("type", out var typeVal))
		{
			// enums will serialize as string, however the metatuplegeneric class types will be treated as int and defaulted to 0
			if (typeVal is string sTyp)
			{
				// Enum.Parse throws on a name that isn't a MeasurementTypes member.
				if (Enum.Parse(typeof(MeasurementTypes), StringHelpers.ToUpperCamelCase(sTyp)) is MeasurementTypes typ)
				{
					dto.Type = typ;
				}
			}
		}

		foreach (var property in properties)
		{
			// The exact property name wins over the lower camel case key. Missing or null entries
			// keep the constructor's default.
			var key = dict.ContainsKey(property.Name) ? property.Name : StringHelpers.ToLowerCamelCase(property.Name);
			if (!dict.TryGetValue(key, out var rawValue) || rawValue == null)
			{
				continue;
			}

			Type pType = property.PropertyType;

			// single dimension arrays, stored as they are; a decoded file gives a list instead
			if (pType != null && pType.IsArray && !pType.IsGenericType && pType.IsInstanceOfType(rawValue))
			{
				property.SetValue(obj, rawValue);
			}

			// record arrays
			else if (pType.IsArray)
			{
				if (rawValue is IList<object> rawList)
				{
					var elementType = pType.GetElementType();

					if (elementType != null)
					{
						var array = Array.CreateInstance(elementType, rawList.Count);
						for (int i = 0; i < rawList.Count; i++)
						{
							var itemObj = rawList[i] as Dictionary<string, object>;
							var actualItem = itemObj != null ? FromDictionary(itemObj, elementType) : Convert.ChangeType(rawList[i], elementType);
							array.SetValue(actualItem, i);
						}

						property.SetValue(obj, array);
					}
				}
			}
			else if (typeof(IDictionary).IsAssignableFrom(pType) && pType.IsGenericType)
			{
				var keyType = pType.GetGenericArguments()[0];
				var valueType = pType.GetGenericArguments()[1];

				// The property type is instantiated directly, so it must be concrete with a
				// parameterless constructor. Values that aren't maps go through ConvertItem,
				// which throws when no conversion exists.
				var dictionary = (IDictionary)Activator.CreateInstance(pType);
				foreach (DictionaryEntry entry in (IDictionary)rawValue)
				{
					var rawkVal = entry.Value as Dictionary<string, object>;

					object vItem;
					vItem = entry.Value == null ? null : rawkVal != null ? FromDictionary(rawkVal, valueType) : ConvertItem(entry.Value, valueType);
					dictionary[Convert.ChangeType(entry.Key, keyType)] = vItem;
				}

				property.SetValue(obj, dictionary);
			}
			else if (typeof(IList).IsAssignableFrom(pType))
			{
				var elementType = pType.IsGenericType ? pType.GetGenericArguments()[0] : pType.GetElementType();
				var list = (IList)Activator.CreateInstance(pType);
				foreach (var item in (IList)rawValue)
				{
					if (item is Dictionary<string, object> dictItem)
					{
						list.Add(FromDictionary(dictItem, elementType));
					}
					else if (item != null && elementType != null)
					{
						list.Add(ConvertItem(item, elementType));
					}
					else
					{
						list.Add(null);
					}
				}

				property.SetValue(obj, list);
			}
			else if (typeof(IMeasurementData).IsAssignableFrom(pType))
			{
				var rawkVal = rawValue as Dictionary<string, object>;
				// With no 'class' key or no type of that name, concreteType is null and the
				// property ends up null.
				var typeDiscriminator = rawkVal?.TryGetValue("class", out var cVal) == true ? cVal?.ToString() : null;

				var concreteType = typeof(MeasurementComponentGenericDto).Assembly.GetTypes()
					.FirstOrDefault(dType => dType.Name == typeDiscriminator);

				var actualItem = FromDictionary(rawkVal, concreteType);
				property.SetValue(obj, actualItem);
			}
			else if ((Nullable.GetUnderlyingType(pType) ?? pType).IsEnum)
			{
				// Convert strings back to Enums (nullable ones too)
				if (Enum.Parse(Nullable.GetUnderlyingType(pType) ?? pType, StringHelpers.ToUpperCamelCase(rawValue.ToString())) is { } enumVal)
				{
					property.SetValue(obj, enumVal);
				}
			}
			else if (pType == typeof(DateTimeOffset) || pType == typeof(DateTimeOffset?))
			{
				property.SetValue(obj, DateTimeOffset.Parse(rawValue.ToString()).ToUniversalTime());
			}
			else if (pType == typeof(DateTime) || pType == typeof(DateTime?))
			{
				// DateTime.Parse turns a trailing Z into local time; ToUniversalTime brings it
				// back to UTC.
				property.SetValue(obj, DateTime.Parse(rawValue.ToString()).ToUniversalTime());
			}
			else if (pType == typeof(TimeSpan) || pType == typeof(TimeSpan?))
			{
				property.SetValue(obj, TimeSpan.Parse(rawValue.ToString()));
			}
			else if (IsSimpleType(pType) == false)
			{
				// Recursive call for complex types
				var actualItem = FromDictionary(rawValue as Dictionary<string, object>, pType);
				// A raw value that isn't a map yields null here.
				property.SetValue(obj, actualItem);
			}
			else
			{
				// Value type conversion with basic check for nullables
				var tType = Nullable.GetUnderlyingType(pType) ?? pType;
				try
				{
					var val21 = Convert.ChangeType(rawValue, tType);
					property.SetValue(obj, val21);
				}
				catch (InvalidCastException)
				{
					// Only InvalidCastException gets context; FormatException and
					// OverflowException pass through as they are.
					throw new InvalidCastException($"Cannot convert value '{rawValue}' of type '{rawValue.GetType()}' to property '{property.Name}' of type '{pType}'.");
				}
			}
		}

		return obj;
	}

	/// <summary>
	/// Reads back a list item or dictionary value that is not a map: a list item by item into the
	/// declared list type, an enum from the lower camel case name ProcessValue writes, and
	/// anything else through Convert.ChangeType.
	/// </summary>
	private static object ConvertItem(object item, Type type)
	{
		if (item is IList rawItems && !type.IsArray && typeof(IList).IsAssignableFrom(type))
		{
			var itemType = type.IsGenericType ? type.GetGenericArguments()[0] : typeof(object);
			var list = (IList)Activator.CreateInstance(type);
			foreach (var rawItem in rawItems)
			{
				list.Add(rawItem is Dictionary<string, object> dictItem ? FromDictionary(dictItem, itemType) : rawItem == null ? null : ConvertItem(rawItem, itemType));
			}

			return list;
		}

		return type.IsEnum ? Enum.Parse(type, StringHelpers.ToUpperCamelCase(item.ToString())) : Convert.ChangeType(item, type);
	}

	/// <summary>
	/// Enums and dates are handled before this is reached, so anything false here is read as a
	/// nested map.
	/// </summary>
	private static bool IsSimpleType(Type type)
	{
		// Primitives, strings, decimals and guids
		var effectiveType = Nullable.GetUnderlyingType(type) ?? type;
		return effectiveType.IsPrimitive ||
			effectiveType == typeof(string) ||
			effectiveType == typeof(decimal) ||
			effectiveType == typeof(Guid);
	}

	private static Type ResolveConcreteType(Type type)
	{
		if (type is null || (!type.IsInterface && !type.IsAbstract))
		{
			return type;
		}

		if (type == typeof(IMeasurementSource))
		{
			return typeof(MeasurementSourceGenericDto);
		}
		if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IMetadata<>))
		{
			return typeof(MetadataGenericDto<>).MakeGenericType(type.GetGenericArguments());
		}
		if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IMeasurementComponent<>))
		{
			// IMeasurementComponent<T> resolves to T itself, so T must be concrete.
			return type.GetGenericArguments()[0];
		}

		return null;
	}
}
