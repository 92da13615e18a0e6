/*
 * Describes one formula function: a reflected method with its call target, or a lambda, plus
 * explicit parameter types, implicit parameter names and the nested calls recorded with it.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

#nullable enable

namespace CyvaRa.Wow.Simulator.Parser
{
	public class FormulaFunctionInfo
	{
		public string Name;

		public MethodInfo? Method;

		public LambdaExpression? Lambda;

		public FormulaFunctionInstanceTypes InstanceType;

		public List<Type> ParameterTypes = new List<Type>();

		public List<string>? ImplicitParameters;

		public List<KeyValuePair<string, List<Expression>>>? CalledMethods;

		public bool IsSimple;

		public bool IsDynamic;

		public bool IsCacheable;
	}
}
