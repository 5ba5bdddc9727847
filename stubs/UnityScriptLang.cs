// Stand-in for UnityScript's runtime library (UnityScript.Lang), which is not on these machines nor
// served by a registry: its dynamic Array and the helpers that converted UnityScript calls.
using System.Collections;
using System.Collections.Generic;
using Boo.Lang.Runtime;

namespace UnityScript.Lang
{
	public class Array : IEnumerable
	{
		readonly List<object> items = new List<object>();

		public int length { get { return items.Count; } }

		public object this[int index] { get { return items[index]; } }

		public void Add(object value) { items.Add(value); }
		public void Push(object value) { items.Add(value); }
		public void RemoveAt(int index) { items.RemoveAt(index); }
		public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
	}

	public static class UnityRuntimeServices
	{
		public static IEnumerator GetEnumerator(object collection)
		{
			return new ListEnumerator((IList)collection);
		}

		/// <summary>Writes a changed value type back into the slot the enumerator stands on.</summary>
		public static void Update(IEnumerator enumerator, object newValue)
		{
			var e = (ListEnumerator)enumerator;
			if (!ReferenceEquals(e.list[e.index], newValue)) e.list[e.index] = newValue;
		}

		public static object Invoke(object target, string name, object[] args, System.Type scriptBaseType)
		{
			return RuntimeServices.Invoke(target, name, args);
		}

		class ListEnumerator : IEnumerator
		{
			public readonly IList list;
			public int index = -1;
			public ListEnumerator(IList list) { this.list = list; }
			public object Current { get { return list[index]; } }
			public bool MoveNext() { return ++index < list.Count; }
			public void Reset() { index = -1; }
		}
	}

	public static class Extensions
	{
		public static int get_length(System.Array array) { return array.Length; }
	}
}
