// Stand-in for Boo's runtime (Boo.Lang.Runtime), which is not on these machines nor served by a
// registry: the late binding that the scripts converted from UnityScript call, over public members.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;

namespace Boo.Lang.Runtime
{
	public static class RuntimeServices
	{
		const BindingFlags Public = BindingFlags.Public | BindingFlags.Instance;

		public static object GetProperty(object target, string name)
		{
			if (target == null) throw new NullReferenceException("GetProperty '" + name + "' of null");
			var t = target.GetType();
			var p = t.GetProperty(name, Public);
			if (p != null) return p.GetValue(target);
			var f = t.GetField(name, Public);
			if (f != null) return f.GetValue(target);
			throw new MissingMemberException(t.Name, name);
		}

		public static object SetProperty(object target, string name, object value)
		{
			if (target == null) throw new NullReferenceException("SetProperty '" + name + "' of null");
			var t = target.GetType();
			var p = t.GetProperty(name, Public);
			if (p != null) p.SetValue(target, Coerce(value, p.PropertyType));
			else
			{
				var f = t.GetField(name, Public) ?? throw new MissingMemberException(t.Name, name);
				f.SetValue(target, Coerce(value, f.FieldType));
			}
			return value;
		}

		public static object Invoke(object target, string name, object[] args)
		{
			if (target == null) throw new NullReferenceException("Invoke '" + name + "' on null");
			var method = Resolve(target.GetType().GetMethods(Public).Where(m => m.Name == name), args)
				?? throw new MissingMethodException(target.GetType().Name, name);
			var parameters = method.GetParameters();
			return method.Invoke(target, args.Select((a, i) => Coerce(a, parameters[i].ParameterType)).ToArray());
		}

		static MethodInfo Resolve(System.Collections.Generic.IEnumerable<MethodInfo> candidates, object[] args)
		{
			MethodInfo best = null;
			int bestScore = -1;
			foreach (var m in candidates)
			{
				if (m.IsGenericMethodDefinition) continue;
				var ps = m.GetParameters();
				if (ps.Length != args.Length) continue;
				int score = 0;
				for (int i = 0; i < ps.Length && score >= 0; i++)
				{
					var a = args[i];
					var pt = ps[i].ParameterType;
					if (a == null) score += pt.IsValueType ? -1000 : 1;
					else if (a.GetType() == pt) score += 3;
					else if (pt.IsInstanceOfType(a)) score += 2;
					else if (IsNumber(a) && IsNumberType(pt)) score += 1;
					else score = -1;
				}
				if (score > bestScore) { best = m; bestScore = score; }
			}
			return best;
		}

		public static object InvokeBinaryOperator(string op, object lhs, object rhs)
		{
			if (op == "op_Addition" && (lhs is string || rhs is string)) return "" + lhs + rhs;
			if (IsNumber(lhs) && IsNumber(rhs)) return Arithmetic(op, lhs, rhs);
			var method = Resolve(new[] { lhs?.GetType(), rhs?.GetType() }.Where(t => t != null)
				.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static)).Where(m => m.Name == op), new[] { lhs, rhs })
				?? throw new InvalidOperationException(op + " is not defined for " + lhs + " and " + rhs);
			var ps = method.GetParameters();
			return method.Invoke(null, new[] { Coerce(lhs, ps[0].ParameterType), Coerce(rhs, ps[1].ParameterType) });
		}

		static object Arithmetic(string op, object lhs, object rhs)
		{
			// Boo's promotion: the wider of the two operands, int at the least.
			if (lhs is double || rhs is double || lhs is float || rhs is float)
			{
				double a = Convert.ToDouble(lhs), b = Convert.ToDouble(rhs);
				bool wide = lhs is double || rhs is double;
				switch (op)
				{
					case "op_Addition": return wide ? a + b : (object)(float)(a + b);
					case "op_Subtraction": return wide ? a - b : (object)(float)(a - b);
					case "op_Multiply": return wide ? a * b : (object)(float)(a * b);
					case "op_Division": return wide ? a / b : (object)(float)(a / b);
				}
				return Compare(op, a.CompareTo(b));
			}
			long x = Convert.ToInt64(lhs), y = Convert.ToInt64(rhs);
			bool isLong = lhs is long || rhs is long;
			switch (op)
			{
				case "op_Addition": return isLong ? x + y : (object)(int)(x + y);
				case "op_Subtraction": return isLong ? x - y : (object)(int)(x - y);
				case "op_Multiply": return isLong ? x * y : (object)(int)(x * y);
				case "op_Division": return isLong ? x / y : (object)(int)(x / y);
			}
			return Compare(op, x.CompareTo(y));
		}

		/// <summary>
		/// Only op_GreaterThan and op_LessThan on two numbers are handled here; any other numeric
		/// operator, such as op_Modulus or op_GreaterThanOrEqual, throws, while Boo's runtime
		/// computes those too.
		/// </summary>
		static object Compare(string op, int c)
		{
			if (op == "op_GreaterThan") return c > 0;
			if (op == "op_LessThan") return c < 0;
			throw new InvalidOperationException(op + " is not defined for numbers");
		}

		public static bool EqualityOperator(object lhs, object rhs)
		{
			if (lhs == null) return rhs == null || rhs.Equals(null);
			if (rhs == null) return lhs.Equals(null);
			if (IsNumber(lhs) && IsNumber(rhs)) return Convert.ToDouble(lhs) == Convert.ToDouble(rhs);
			return lhs.Equals(rhs);
		}

		public static bool ToBool(object value)
		{
			if (value == null) return false;
			if (value is bool b) return b;
			if (value is string s) return s.Length > 0;
			if (IsNumber(value)) return Convert.ToDouble(value) != 0;
			return !value.Equals(null);
		}

		public static object Coerce(object value, Type toType)
		{
			if (value == null || toType.IsInstanceOfType(value)) return value;
			if (IsNumber(value) && IsNumberType(toType)) return Convert.ChangeType(value, toType);
			throw new InvalidCastException("Cannot cast " + value.GetType().Name + " to " + toType.Name);
		}

		public static bool op_Member(object lhs, object rhs)
		{
			foreach (var item in (IEnumerable)rhs)
				if (EqualityOperator(lhs, item)) return true;
			return false;
		}

		public static string op_Addition(string lhs, string rhs) { return lhs + rhs; }
		public static string op_Addition(string lhs, object rhs) { return lhs + rhs; }
		public static string op_Addition(object lhs, string rhs) { return lhs + rhs; }

		public static int NormalizeArrayIndex(System.Array array, int index)
		{
			return index < 0 ? index + array.Length : index;
		}

		static bool IsNumber(object o) { return o != null && IsNumberType(o.GetType()); }

		static bool IsNumberType(Type t)
		{
			return t == typeof(int) || t == typeof(float) || t == typeof(double) || t == typeof(long);
		}
	}
}
