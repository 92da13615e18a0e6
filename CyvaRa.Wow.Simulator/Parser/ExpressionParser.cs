/*
 * Turns a formula string into a System.Linq.Expressions tree with a shunting-yard pass. Parse
 * first resets both stacks. NormalizeFormula then rewrites unary minus, word operators and
 * two-character comparisons into single internal symbols. Treeify scans the result, pushing
 * operands onto an output stack while operators and pending function names wait on an operator
 * stack. The node builders pop their operands, check and convert types, resolve names through the
 * ParserContext and variable map, and record each function call in the optional calls list. The
 * stacks are instance fields, so an instance handles one formula at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

#nullable enable

namespace CyvaRa.Wow.Simulator.Parser
{
	internal class ExpressionParser
	{
		/// <summary>
		/// A given map replaces the default empty one by reference. Variables such as "__sim" and
		/// the implicit parameters are later looked up in it.
		/// </summary>
		public ExpressionParser(ParserContext ctx, Dictionary<string, ParameterExpression>? variables = null)
		{
			_ctx = ctx;
			if (variables != null)
				_vars = variables;
		}

		/// <summary>
		/// Maps an internal symbol back to its written form for error messages. For example "#"
		/// shows as "-" and ":" as "&lt;=", and any other symbol is returned unchanged.
		/// </summary>
		private static string OpDisplayText(string op)
		{
			if (_internalToWrittenOp.TryGetValue(op, out var translation))
				return translation;
			return op;
		}

		/// <summary>
		/// Power and the internal negation "#" group from the right, so "2^3^2" becomes 2^(3^2). An
		/// incoming one of these does not pop an equal-precedence operator.
		/// </summary>
		private static bool IsRightAssociative(string op)
		{
			return op == "^" || op == "#";
		}

		public Expression? Parse(string formula, List<KeyValuePair<string, List<Expression>>>? calls)
		{
			// Clears anything left from an earlier parse, including one that threw partway
			// through.
			_outputStack.Clear();
			_opStack.Clear();
			formula = NormalizeFormula(formula);
			return Treeify(formula, calls);
		}

		private string NormalizeFormula(string formula)
		{
			// The rejected characters are exactly the internal operator symbols, so they can only
			// enter the formula through the rewrites below.
			if (_disallowedChars.IsMatch(formula))
				throw new ChillFormatException("The formula contains some invalid characters.");

			// This handles cases where the minus sign means negation instead of subtraction.
			var original = formula;
			// Starting with a space, which _notTokenEnder matches, makes a leading minus unary.
			var lastRealChar = ' ';
			// Each rewrite turns one character into two, so original index i sits at i + inserted
			// in the rewritten string.
			var inserted = 0;
			for (int i = 0; i < original.Length; i++)
			{
				var c = original[i];
				// A minus directly after an operator, "(", "," or the start is unary: it becomes the
				// internal "#", which binds like "^", after an inserted 0. For example "2*-x" becomes
				// "2*0#x", and CreateOperatorNode later turns "0 # x" into Negate(x).
				if (c == '-' && _notTokenEnder.IsMatch(lastRealChar.ToString()))
				{
					formula = formula.Substring(0, i + inserted) + "0#" + formula.Substring(i + inserted + 1);
					inserted++;
				}
				if (c != ' ')
					lastRealChar = c;
			}

			// This simplifies some later processing logic, since spaces are mostly irrelevant at this point.
			formula = " " + formula + " ";

			// This replaces some of our longer textual operators with simpler symbols to make the parse easier.
			foreach (var entry in _writtenToInternalOp)
			{
				// Keys ending in "=" are replaced anywhere they occur. Word operators are replaced
				// only when bounded by whitespace or parentheses, so a name like "order" keeps its
				// "or".
				if (entry.Key.EndsWith("="))
					formula = formula.Replace(entry.Key, entry.Value);
				else
				{
					// Groups 1 and 3 keep the surrounding delimiters, and IgnoreCase also matches
					// "AND" or "Or". For example, " x or(y) " becomes " x |(y) ".
					var pattern = @"(\s+|\)|\()(" + entry.Key + @")(\s+|\()";
					var regex = new Regex(pattern, RegexOptions.IgnoreCase);
					formula = regex.Replace(formula, m => m.Groups[1].Value + entry.Value + m.Groups[3].Value);
				}
			}

			// A "not" start on the beginning of the formula doesn't parse correctly, so this will handle that situation.
			formula = formula.Replace("`", " 0 `");

			return formula;
		}

		/// <summary>
		/// Letters, digits, '_' and dots between digits accumulate in sb. The token is flushed at
		/// the first other character and classified as a number, a bool, a function name or a
		/// variable. Every other non-space character is handled as an operator, comma or
		/// parenthesis.
		/// </summary>
		private Expression? Treeify(string formula, List<KeyValuePair<string, List<Expression>>>? calls)
		{
			var sb = new StringBuilder();

			for (int i = 0; i < formula.Length; i++)
			{
				var c = formula[i];
				var isTokenPart = false;

				if (Char.IsLetterOrDigit(c) || c == '_' || c == '.')
				{
					// A dot between two digits stays in a number. Any other dot ends the token and
					// is handled below as the "." property operator.
					if (c == '.')
					{
						// If we see a dot that is not part of a decimal number, then we have some property notation.
						if (i == 0 || i == formula.Length - 1)
							throw new ChillFormatException("Dot (.) found in an unexpected place.");
						if (Char.IsNumber(formula, i - 1) && Char.IsNumber(formula, i + 1))
							isTokenPart = true;
					}
					else
						isTokenPart = true;
					if (isTokenPart)
						sb.Append(c);
				}
				if (sb.Length > 0)
				{
					if (!isTokenPart || i == formula.Length - 1)
					{
						var token = sb.ToString();
						sb.Clear();

						// Invariant culture makes "1.5" parse the same under every locale.
						if (Double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
						{
							// This is a constant so add it to the output directly.
							_outputStack.Push(Expression.Constant(number));
						}
						else if (Boolean.TryParse(token, out var boolean))
						{
							// This is a constant so add it to the output directly.
							_outputStack.Push(Expression.Constant(boolean));
						}
						else
						{
							// If it is followed by a parenthesis, then it is a function.
							var isFunction = false;
							// Looks ahead from the current character, skipping whitespace. A
							// following "(" marks the token as a function name, which waits on the
							// operator stack until its ")" arrives.
							for (int j = i; j < formula.Length; j++)
							{
								var c2 = formula[j];
								if (!Char.IsWhiteSpace(c2))
								{
									isFunction = c2 == '(';
									break;
								}
							}
							if (isFunction)
								_opStack.Push(token);
							else
								_outputStack.Push(CreateVariableNode(token, calls));
						}
					}
				}

				// If this is an operator:
				if (!Char.IsWhiteSpace(c) && !isTokenPart)
				{
					// Pops stacked operators that bind tighter, or equally for left-associative
					// ones, then pushes the new one. Function names and "(" are not in the table,
					// so they stop the popping. For example, at the second "-" of "1-2-3" the
					// first is popped, giving (1-2)-3.
					if (_operatorPrecedence.ContainsKey(c.ToString()))
					{
						var nextOp = c.ToString();
						while (_opStack.Count > 0)
						{
							var topOp = _opStack.Peek();
							if (_operatorPrecedence.ContainsKey(topOp))
							{
								if ((IsRightAssociative(nextOp) && _operatorPrecedence[nextOp] < _operatorPrecedence[topOp])
								   || (!IsRightAssociative(nextOp) && _operatorPrecedence[nextOp] <= _operatorPrecedence[topOp]))
								{
									topOp = _opStack.Pop();
									_outputStack.Push(CreateOperatorNode(topOp));
									continue;
								}
							}
							break;
						}
						_opStack.Push(nextOp);
					}
					else if (c == ',')
					{
						// Emits the current argument's operators down to the enclosing "(", which
						// stays on the stack for the next argument. Meeting a function name or the
						// stack bottom first is a syntax error.
						var foundLeftParen = false;
						while (_opStack.Count > 0)
						{
							if (_opStack.Peek() == "(")
							{
								foundLeftParen = true;
								break;
							}
							var topOp = _opStack.Pop();
							if (!_operatorPrecedence.ContainsKey(topOp))
								throw new ChillFormatException("Bad syntax in function parameters, are you missing a parenthesis?");
							_outputStack.Push(CreateOperatorNode(topOp));
						}
						if (!foundLeftParen)
							throw new ChillFormatException("Bad syntax in function parameters, are you missing a parenthesis?");
					}
					else if (c == '(')
						_opStack.Push(c.ToString());
					else if (c == ')')
					{
						// Emits operators back to the matching "(". A function name found before
						// it means the nesting is broken.
						var foundLeftParen = false;
						while (_opStack.Count > 0)
						{
							var topOp = _opStack.Pop();
							if (topOp == "(")
							{
								foundLeftParen = true;
								break;
							}
							else if (_operatorPrecedence.ContainsKey(topOp))
								_outputStack.Push(CreateOperatorNode(topOp));
							else
								throw new ChillFormatException("Mismatched parentheses.");
						}
						if (!foundLeftParen)
							throw new ChillFormatException("Mismatched parentheses.");
						// A function name directly under the closed "(" means its argument list is
						// complete, so the call node is built now.
						if (_opStack.Count > 0)
						{
							var funcName = _opStack.Peek();
							if (!_operatorPrecedence.ContainsKey(funcName) && funcName != "(")
							{
								funcName = _opStack.Pop();
								_outputStack.Push(CreateFunctionNode(funcName, calls));
							}
						}
					}
					else
						throw new ChillFormatException("Invalid character in formula: " + c);
				}
			}
			// At the end of input, remaining operators and function names are emitted. A leftover
			// "(" was never closed.
			while (_opStack.Count > 0)
			{
				var topOp = _opStack.Pop();
				if (topOp == "(")
					throw new ChillFormatException("Mismatched parentheses.");
				if (_operatorPrecedence.ContainsKey(topOp))
					_outputStack.Push(CreateOperatorNode(topOp));
				else
					_outputStack.Push(CreateFunctionNode(topOp, calls));
			}

			// A valid formula reduces to exactly one tree. "1 2" leaves two and an empty formula
			// leaves none, so both fail here.
			if (_outputStack.Count != 1)
				throw new ChillFormatException("Invalid formula.");
			return _outputStack.Pop();
		}

		/// <summary>
		/// Resolves a bare name in a fixed order: substitutions, variables, zero-parameter
		/// functions (called without parentheses), allowed property names, then enum values.
		/// Anything else becomes a string constant.
		/// </summary>
		private Expression CreateVariableNode(string token, List<KeyValuePair<string, List<Expression>>>? calls)
		{
			if (_ctx.Substitutions.ContainsKey(token))
				return _ctx.Substitutions[token];
			if (_vars.ContainsKey(token))
				return _vars[token];
			if (_ctx.FunctionInfo.ContainsKey(token))
			{
				var info = _ctx.FunctionInfo[token];
				if (info.ParameterTypes.Count == 0)
					return CreateFunctionCall(info, null, calls);
				else
					throw new ChillFormatException("Function that requires parameters was used like a variable: " + token);
			}
			else if (_ctx.TypeInfo.Any(x => x.Value.AllowedProperties != null && x.Value.AllowedProperties.Contains(token)))
			{
				// Property names become string constants so the "." operator can read the name
				// from its right operand.
				return Expression.Constant(token);
			}
			else
			{
				foreach (var typeInfo in _ctx.TypeInfo.Values.Where(x => x.IsEnum))
				{
					if (typeInfo.EnumValues.Contains(token))
					{
						// Typing the constant as the enum lets parameters of that enum type match
						// without conversion.
						return Expression.Constant(Enum.Parse(typeInfo.Type, token, ignoreCase: true), typeInfo.Type);
					}
				}
				return Expression.Constant(token);
			}
		}

		private Expression CreateOperatorNode(string op)
		{
			// Every operator pops two operands. The unary forms rely on the 0 placeholder inserted
			// during normalization.
			if (_outputStack.Count < 2) throw new ChillFormatException("Not enough operands for operator: " + OpDisplayText(op));

			// The right operand was pushed last, so it pops first.
			var rhs = _outputStack.Pop();
			var lhs = _outputStack.Pop();
			var type = _operatorToExpressionType[op];

			switch (type)
			{
				case ExpressionType.Not:
				{
					// The left operand here is the 0 placeholder from the "not" rewrite and is
					// discarded.
					if (!rhs.Type.Equals(typeof(bool))) throw new ChillFormatException("The 'not' operator can only be used on a boolean operand.");
					return Expression.Not(rhs);
				}
				case ExpressionType.Subtract:
				case ExpressionType.Add:
				case ExpressionType.Divide:
				case ExpressionType.Multiply:
				case ExpressionType.Power:
				{
					// Subtracting from a literal 0 is treated as negation, so both the internal
					// "#" and a written "0 - x" give Negate(x). For "2*-x", this branch sees lhs 0
					// and rhs x.
					if (type == ExpressionType.Subtract && lhs is ConstantExpression lhsConst && IsNumberExpression(lhsConst) && (double)lhsConst.Value == 0)
					{
						if (!IsNumberExpression(rhs)) throw new ChillFormatException("Cannot negate a non-numeric value.");
						return Expression.Negate(rhs);
					}
					if (!IsNumberExpression(lhs) || !IsNumberExpression(rhs)) throw new ChillFormatException("This operator can only be used on numeric operands: " + OpDisplayText(op));
					// Widening both sides to double lets int and double mix, and the binary result
					// is double.
					if (!lhs.Type.Equals(typeof(double))) lhs = Expression.Convert(lhs, typeof(double));
					if (!rhs.Type.Equals(typeof(double))) rhs = Expression.Convert(rhs, typeof(double));
					return Expression.MakeBinary(type, lhs, rhs);
				}
				case ExpressionType.Equal:
				case ExpressionType.GreaterThan:
				case ExpressionType.GreaterThanOrEqual:
				case ExpressionType.LessThan:
				case ExpressionType.LessThanOrEqual:
				case ExpressionType.NotEqual:
				{
					// Only numeric operands of differing types are widened. Other pairs, such as
					// enum against enum, go to MakeBinary as they are, and it throws when the
					// types have no such comparison.
					if (!lhs.Type.Equals(rhs.Type) && IsNumberExpression(lhs) && IsNumberExpression(rhs))
					{
						if (!lhs.Type.Equals(typeof(double))) lhs = Expression.Convert(lhs, typeof(double));
						if (!rhs.Type.Equals(typeof(double))) rhs = Expression.Convert(rhs, typeof(double));
					}
					return Expression.MakeBinary(type, lhs, rhs);
				}
				case ExpressionType.AndAlso:
				case ExpressionType.OrElse:
				{
					if (!lhs.Type.Equals(typeof(bool)) || !rhs.Type.Equals(typeof(bool))) throw new ChillFormatException("This operator can only be used with boolean operands: " + OpDisplayText(op));
					return Expression.MakeBinary(type, lhs, rhs);
				}
				case ExpressionType.Call:
				{
					// The left type's full name must be registered with at least one allowed
					// property. The right side must be the string constant that CreateVariableNode
					// made for a property name.
					if (!_ctx.TypeInfo.TryGetValue(lhs.Type.ToString(), out var typeInfo) || typeInfo.AllowedProperties.Count == 0)
						throw new ChillFormatException("No properties are available on this object: " + lhs.ToString());
					var constValue = rhs as ConstantExpression;
					if (!typeInfo.AllowedProperties.Contains((string)constValue!.Value))
						throw new ChillFormatException("The following property is not available on this object: " + constValue.ToString());
					return Expression.PropertyOrField(lhs, (string)constValue.Value);
				}
			}
			throw new ChillFormatException("Unexpected operator: " + op);
		}

		/// <summary>
		/// Pops exactly ParameterTypes.Count arguments, last parameter first, and Insert(0)
		/// restores source order. Each argument is coerced to its parameter type as follows: string
		/// becomes a null SpellAction, double or a registered enum becomes int or long, int or long
		/// becomes double, anything becomes string via ToString(), and enum becomes enum by name.
		/// </summary>
		private Expression CreateFunctionNode(string name, List<KeyValuePair<string, List<Expression>>>? calls)
		{
			if (!_ctx.FunctionInfo.TryGetValue(name, out var function))
				throw new ChillFormatException("Unrecognized function: " + name);
			if (_outputStack.Count < function.ParameterTypes.Count)
				throw new ChillFormatException("Not enough arguments for function: " + name);

			var args = new List<Expression>();
			for (int i = function.ParameterTypes.Count - 1; i >= 0; i--)
			{
				var paramType = function.ParameterTypes[i];
				var param = _outputStack.Pop();

				if (!param.Type.Equals(paramType))
				{
					if (param.Type.Equals(typeof(string)) && paramType.Equals(typeof(SpellAction)))
						param = Expression.Constant(null, typeof(SpellAction));
					else if (paramType.Equals(typeof(Int32)) || paramType.Equals(typeof(Int64)))
					{
						var isConvertible = param.Type.Equals(typeof(double)) ||
							((_ctx.TypeInfo.TryGetValue(param.Type.ToString(), out var type)) && type.IsEnum);
						if (isConvertible)
							param = Expression.Convert(param, paramType);
						else
							throw new ChillFormatException("Parameter " + (i + 1) + " to function " + name + " has the wrong type.");
					}
					else if (paramType.Equals(typeof(Double)))
					{
						if (param.Type.Equals(typeof(Int32)) || param.Type.Equals(typeof(Int64)))
							param = Expression.Convert(param, paramType);
						else
							throw new ChillFormatException("Parameter " + (i + 1) + " to function " + name + " has the wrong type.");
					}
					else if (paramType.Equals(typeof(String)))
					{
						var method = param.Type.GetMethod("ToString", new Type[] { });
						param = Expression.Call(param, method);
					}
					else if (paramType.GetTypeInfo().IsEnum && param.Type.GetTypeInfo().IsEnum)
					{
						// This branch reads the value from a ConstantExpression, so it applies to
						// enum literals. The value name must exist in the target enum's registered
						// values.
						var value = ((ConstantExpression)param).Value.ToString();
						if (_ctx.TypeInfo.TryGetValue(paramType.ToString(), out var type) && type.EnumValues.Contains(value))
							param = Expression.Constant(Enum.Parse(paramType, value, ignoreCase: true), paramType);
						else
							throw new ChillFormatException("Parameter " + (i + 1) + " to function " + name + " has the wrong type.");
					}
					else
						throw new ChillFormatException("Parameter " + (i + 1) + " to function " + name + " has the wrong type.");
				}
				args.Insert(0, param);
			}

			return CreateFunctionCall(function, args, calls);
		}

		/// <summary>
		/// Appends implicit parameters, taken by name from the variable map, after the explicit
		/// arguments. It records the call and the function's declared nested calls, then invokes
		/// the stored lambda or calls the method on the target chosen by InstanceType.
		/// </summary>
		private Expression CreateFunctionCall(FormulaFunctionInfo info, List<Expression>? args, List<KeyValuePair<string, List<Expression>>>? calls)
		{
			if (info.ImplicitParameters != null)
			{
				if (args == null) args = new List<Expression>();
				foreach (var implicitParam in info.ImplicitParameters)
				{
					if (!_vars.TryGetValue(implicitParam, out var param))
						throw new ChillFormatException("Unknown implicit parameter: " + implicitParam);
					args.Add(param);
				}
			}

			if (calls != null)
			{
				// For a zero-argument function without implicit parameters, the recorded argument
				// list is null.
				calls.Add(new KeyValuePair<string, List<Expression>>(info.Name, args!));
				if (info.CalledMethods != null)
					calls.AddRange(info.CalledMethods);
			}

			if (info.Lambda != null)
				return Expression.Invoke(info.Lambda, args!);
			else
			{
				Expression? instance;
				// Sim functions run on the "__sim" variable and Player functions on its Player
				// member, so the variable map needs "__sim" for either.
				switch (info.InstanceType)
				{
					case FormulaFunctionInstanceTypes.Static:
						instance = null;
						break;
					case FormulaFunctionInstanceTypes.Sim:
						instance = _vars["__sim"];
						break;
					case FormulaFunctionInstanceTypes.Player:
						instance = Expression.PropertyOrField(_vars["__sim"], "Player");
						break;
					default:
						throw new NotImplementedException();
				}
				return Expression.Call(instance, info.Method!, args!);
			}

		}

		/// <summary>
		/// Only double and int count as numeric, so long operands are rejected by the arithmetic
		/// operators.
		/// </summary>
		private static bool IsNumberExpression(Expression exp)
		{
			return exp.Type.Equals(typeof(double)) || exp.Type.Equals(typeof(int));
		}

		/// <summary>
		/// Matches any character that cannot end an operand; a minus after one of these is unary.
		/// After a letter, digit, '_' or ")" the minus is binary.
		/// </summary>
		private static Regex _notTokenEnder = new Regex(@"[^a-zA-Z0-9_\)]");
		private static Regex _disallowedChars = new Regex(@"[`:;~&\|#]");

		private static readonly Dictionary<string, string> _writtenToInternalOp = new Dictionary<string, string>
		{
			{"not", "`"},
			{"<=", ":"}, {">=", ";"}, {"!=", "~"},
			{"and", "&"}, {"or", "|"}
		};

		private static readonly Dictionary<string, string> _internalToWrittenOp = new Dictionary<string, string>
		{
			{"`", "not"}, {"#", "-"},
			{":", "<=" }, {";", ">=" }, {"~", "!=" },
			{"&", "and" }, {"|", "or" }
		};

		/// <summary>
		/// Higher numbers bind tighter. "#" shares the level of "^", so "-2^2" becomes 0#2^2 and
		/// groups as 0#(2^2), giving -4.
		/// </summary>
		private static readonly Dictionary<string, int> _operatorPrecedence = new Dictionary<string, int>
		{
			{".", 9},
			{"`", 8},
			{"^", 7}, {"#", 7},
			{"*", 6}, {"/", 6},
			{"+", 5}, {"-", 5},
			{"<", 4}, {">", 4}, {":", 4}, {";", 4},
			{"=", 3}, {"~", 3},
			{"&", 2},
			{"|", 1}
		};

		/// <summary>
		/// Both "#" and "-" map to Subtract, and CreateOperatorNode tells negation apart by its 0
		/// left operand. "." maps to Call only as a marker for property access.
		/// </summary>
		private static readonly Dictionary<string, ExpressionType> _operatorToExpressionType = new Dictionary<string, ExpressionType>
		{
			{".", ExpressionType.Call},
			{"`", ExpressionType.Not},
			{"^", ExpressionType.Power}, {"#", ExpressionType.Subtract},
			{"*", ExpressionType.Multiply}, {"/", ExpressionType.Divide},
			{"+", ExpressionType.Add}, {"-", ExpressionType.Subtract},
			{"<", ExpressionType.LessThan}, {">", ExpressionType.GreaterThan},
			{":", ExpressionType.LessThanOrEqual}, {";", ExpressionType.GreaterThanOrEqual},
			{"=", ExpressionType.Equal}, {"~", ExpressionType.NotEqual},
			{"&", ExpressionType.AndAlso},
			{"|", ExpressionType.OrElse}
		};

		private ParserContext _ctx;
		private Dictionary<string, ParameterExpression> _vars = new Dictionary<string, ParameterExpression>();
		/// <summary>
		/// Operands and finished subtrees. The node builders pop their inputs from here and their
		/// results are pushed back.
		/// </summary>
		private Stack<Expression> _outputStack = new Stack<Expression>();
		/// <summary>
		/// Holds operator symbols, "(" and function names awaiting their closing parenthesis.
		/// </summary>
		private Stack<string> _opStack = new Stack<string>();
	}
}
