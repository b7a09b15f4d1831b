/*
 * Defines the data model's types. Each one carries a TypeClass and a Name meant for users, and
 * they cover scalars, fixed-size strings, structures, arrays and enums. Structures and arrays are
 * filled after construction: components are added one by one, while an array's dimensions and
 * BaseType are set and widened from outside. A Name that depends on them therefore shows the state
 * at the moment it is read. Structures and arrays also present themselves through IStructuredType
 * and IArrayType to code that knows only those interfaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.DataSourcesObject.Provider;

namespace PELTELOR.ElreVia.DataSourcesProviderSymbolic.DataModel
{
	/// <summary>
	/// A type of the data model; its Name is what a user reads
	/// </summary>
	public abstract class PlcHandlerType : IDataType
	{
		private readonly TypeClass _class;

		protected PlcHandlerType(TypeClass typeClass)
		{
			_class = typeClass;
		}

		public TypeClass Class { get { return _class; } }

		public abstract string Name { get; }
	}

	public class PlcHandlerScalarType : PlcHandlerType
	{
		public PlcHandlerScalarType(TypeClass typeClass) : base(typeClass)
		{
		}

		/// <summary>The IEC name, e.g. INT for TypeInt</summary>
		public override string Name { get { return Class.ToString().Substring("Type".Length).ToUpperInvariant(); } }
	}

	public class PlcHandlerFixedSizeStringType : PlcHandlerType
	{
		private readonly uint _byteSize;

		/// <param name="byteSize">size in bytes, the terminating null included</param>
		public PlcHandlerFixedSizeStringType(bool wide, uint byteSize) : base(wide ? TypeClass.TypeWString : TypeClass.TypeString)
		{
			_byteSize = byteSize;
		}

		public uint ByteSize { get { return _byteSize; } }

		public override string Name
		{
			get
			{
				if (Class == TypeClass.TypeWString)
				{
					// The byte size counts the terminating null, and a wide character takes two
					// bytes: 162 gives WSTRING(80), and 163 gives the same through integer
					// division.
					return "WSTRING(" + ((long)_byteSize / 2 - 1) + ")";
				}
				// 81 bytes gives STRING(80). The cast to long makes a size of 0 read STRING(-1)
				// instead of wrapping as a uint.
				return "STRING(" + ((long)_byteSize - 1) + ")";
			}
		}
	}

	public class PlcHandlerStructureType : PlcHandlerType, IStructuredType
	{
		private readonly string _name;
		/// <summary>
		/// Names match without regard to case and keep their insertion order, so "X" and "x" are
		/// the same component. Add with a name already present throws, which Contains or
		/// TryGetComponent can check first.
		/// </summary>
		private readonly OrderedDictionary<string, PlcHandlerVariable> _components = new OrderedDictionary<string, PlcHandlerVariable>(StringComparer.OrdinalIgnoreCase);

		public PlcHandlerStructureType(string name) : base(TypeClass.TypeStruct)
		{
			_name = name;
		}

		public override string Name { get { return _name; } }

		public int ComponentCount { get { return _components.Count; } }

		/// <summary>The components in the order they were added</summary>
		public IEnumerable<PlcHandlerVariable> Components { get { return _components.Values; } }

		IEnumerable<IVariable> IStructuredType.Members { get { return _components.Values; } }

		public bool Contains(string componentName)
		{
			return _components.ContainsKey(componentName);
		}

		public void Add(PlcHandlerVariable component)
		{
			_components.Add(component.Name, component);
		}

		public bool TryGetComponent(string componentName, out PlcHandlerVariable component)
		{
			return _components.TryGetValue(componentName, out component);
		}
	}

	public class PlcHandlerArrayDimension
	{
		private readonly int _lowerBound;
		private readonly int _upperBound;

		public PlcHandlerArrayDimension(int lowerBound, int upperBound)
		{
			_lowerBound = lowerBound;
			_upperBound = upperBound;
		}

		public int LowerBound { get { return _lowerBound; } }

		public int UpperBound { get { return _upperBound; } }
	}

	public class PlcHandlerArrayType : PlcHandlerType, IArrayType
	{
		/// <summary>
		/// Empty at construction; the caller adds one dimension per index position.
		/// </summary>
		private readonly List<PlcHandlerArrayDimension> _dimensions = new List<PlcHandlerArrayDimension>();

		public PlcHandlerArrayType() : base(TypeClass.TypeArray)
		{
		}

		public IList<PlcHandlerArrayDimension> Dimensions { get { return _dimensions; } }

		/// <summary>
		/// Null until set. Name then ends in "OF " with nothing after it.
		/// </summary>
		public IDataType BaseType { get; set; }

		IDataType IArrayType.Base { get { return BaseType; } }

		/// <summary>e.g. ARRAY [0..2, 1..3] OF INT</summary>
		public override string Name
		{
			get
			{
				// Dimensions 0..2 and 1..3 over INT give "ARRAY [0..2, 1..3] OF INT".
				return "ARRAY [" + string.Join(", ", _dimensions.Select(d => d.LowerBound + ".." + d.UpperBound)) + "] OF " + BaseType?.Name;
			}
		}

		/// <summary>
		/// Widens the bounds of each dimension to take in the index
		/// </summary>
		public void MergeDimensions(IList<int> index)
		{
			for (int i = 0; i < _dimensions.Count; i++)
			{
				// The index is read at each dimension's position, so it needs at least as many
				// entries; extra entries are ignored. Starting from 0..2, index 5 widens it to
				// 0..5 and index -1 to -1..2. New dimension objects replace the old ones because
				// their bounds are read-only.
				_dimensions[i] = new PlcHandlerArrayDimension(Math.Min(_dimensions[i].LowerBound, index[i]), Math.Max(_dimensions[i].UpperBound, index[i]));
			}
		}
	}

	public class PlcHandlerEnumValue
	{
		private readonly long _value;
		private readonly string _name;

		public PlcHandlerEnumValue(long value, string name)
		{
			_value = value;
			_name = name;
		}

		public long Value { get { return _value; } }

		public string Name { get { return _name; } }
	}

	public class PlcHandlerEnumType : PlcHandlerType
	{
		private readonly string _name;
		private readonly (string Name, int Size) _baseType;
		/// <summary>
		/// Stored as given and never checked against the length of values.
		/// </summary>
		private readonly int _valueCount;
		private readonly PlcHandlerEnumValue[] _values;

		/// <param name="size">size of the base type in bytes</param>
		public PlcHandlerEnumType(string name, string baseType, int size, int valueCount, PlcHandlerEnumValue[] values) : base(TypeClass.TypeEnum)
		{
			_name = name;
			_baseType = (baseType, size);
			_valueCount = valueCount;
			_values = values;
		}

		public override string Name { get { return _name; } }

		public (string Name, int Size) BaseType { get { return _baseType; } }

		public int ValueCount { get { return _valueCount; } }

		public IEnumerable<PlcHandlerEnumValue> Enumerations { get { return _values; } }
	}
}
