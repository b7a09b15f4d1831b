/*
 * Walks the type graph below a set of variables and hands each place that holds a type, including
 * struct components and array base types, to a client. The client may read the type or replace it
 * in place. Each reference wraps a getter and a setter that close over the variable or array, so
 * ReplaceType writes back into the model. The walk is depth first, and the client sees each
 * reference before the walk descends from it. StructuredTypesFinder is one such client and
 * collects struct types by name.
 */
using System;
using System.Collections.Generic;
using PELTELOR.ElreVia.DataSourcesObject.Provider;

namespace PELTELOR.ElreVia.DataSourcesProviderSymbolic.DataModel
{
	/// <summary>
	/// A place that holds a type: a variable's type or an array's base type
	/// </summary>
	internal interface ITypeReference
	{
		IDataType ReferencedType { get; }

		void ReplaceType(IDataType type);
	}

	internal interface ITypeReferenceTraversalClient
	{
		void TypeReferenceDiscovered(ITypeReference typeRef);
	}

	/// <summary>
	/// Hands the client every type reference reachable from the variables, into struct components and array base types
	/// </summary>
	internal class TypeReferenceTraverser
	{
		private readonly ITypeReferenceTraversalClient _client;

		internal TypeReferenceTraverser(ITypeReferenceTraversalClient client)
		{
			_client = client;
		}

		internal void Traverse(IEnumerable<PlcHandlerVariable> vars)
		{
			foreach (PlcHandlerVariable variable in vars)
			{
				// Each iteration's variable is captured on its own, so every closure reads and
				// writes its own variable.
				Visit(new TypeReference(() => variable.Type, type => variable.Type = type));
			}
		}

		private void Visit(ITypeReference typeRef)
		{
			_client.TypeReferenceDiscovered(typeRef);
			// The type is read again after the client call, so a replacement made by the client is
			// the one walked.
			PlcHandlerStructureType structType = typeRef.ReferencedType as PlcHandlerStructureType;
			if (structType != null)
			{
				// A struct type reached from several variables is walked again each time it is
				// reached.
				Traverse(structType.Components);
			}
			PlcHandlerArrayType arrayType = typeRef.ReferencedType as PlcHandlerArrayType;
			if (arrayType != null)
			{
				// Nested arrays are handled by recursion; ARRAY OF ARRAY OF a struct reaches the
				// struct's components through two base types.
				Visit(new TypeReference(() => arrayType.BaseType, type => arrayType.BaseType = type));
			}
		}

		private class TypeReference : ITypeReference
		{
			private readonly Func<IDataType> _get;
			private readonly Action<IDataType> _set;

			internal TypeReference(Func<IDataType> get, Action<IDataType> set)
			{
				_get = get;
				_set = set;
			}

			public IDataType ReferencedType { get { return _get(); } }

			public void ReplaceType(IDataType type)
			{
				_set(type);
			}
		}
	}

	/// <summary>
	/// Finds the struct types reachable from the variables, one for each name
	/// </summary>
	internal class StructuredTypesFinder : ITypeReferenceTraversalClient
	{
		/// <summary>
		/// Struct names compare without regard to case.
		/// </summary>
		private readonly Dictionary<string, PlcHandlerStructureType> _types = new Dictionary<string, PlcHandlerStructureType>(StringComparer.OrdinalIgnoreCase);

		internal IEnumerable<PlcHandlerStructureType> Types { get { return _types.Values; } }

		internal void Search(IEnumerable<PlcHandlerVariable> vars)
		{
			new TypeReferenceTraverser(this).Traverse(vars);
		}

		void ITypeReferenceTraversalClient.TypeReferenceDiscovered(ITypeReference typeRef)
		{
			PlcHandlerStructureType structType = typeRef.ReferencedType as PlcHandlerStructureType;
			if (structType != null)
			{
				// The first struct found under a name is kept. A later instance under the same
				// name, in any letter case, is ignored.
				_types.TryAdd(structType.Name, structType);
			}
		}
	}
}
