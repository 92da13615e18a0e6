/*
 * Turns formula JSON into compiled delegates that take the simulator as their only argument. A
 * parser either reuses a shared ParserContext or builds its own by registering arrays, then
 * lookups, then stats and custom functions in the context's function table. Each public Parse
 * method hands a formula to Compile. Compile checks the context caches, has BuildBody turn the
 * formula's steps into one expression block through ExpressionParser, applies a finishing step
 * (unchanged value, or seconds to milliseconds), compiles it and stores it. The cached forms then
 * register the delegate and the list of called functions with the simulator and return the id they
 * get back.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using CyvaRa.Wow.Simulator.Effects;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Parser
{
    /// <summary>
    /// Compiles FormulaJson into Func&lt;WowSimulator, T&gt; delegates for one simulator. The cached
    /// forms register the delegate with the simulator's expression cache and return its id, or -1
    /// when there is no formula; the NoCache forms return the delegate itself.
    /// </summary>
    internal class FormulaParser
    {
        /// <summary>
        /// Returned whenever a double formula is absent, so callers can invoke the result without a
        /// null check.
        /// </summary>
        public static readonly Func<WowSimulator, double> ZeroDouble = sim => 0d;

        /// <summary>
        /// Name of the simulator parameter in every compiled lambda; it is also the single implicit
        /// parameter of compiled functions, so each call site passes on its own simulator.
        /// </summary>
        private const string SimVariable = "__sim";

        /// <summary>
        /// Only used to register delegates in its expression cache; the compiled delegates receive
        /// a simulator as their argument and do not capture this one.
        /// </summary>
        private readonly WowSimulator _sim;

        /// <summary>
        /// Holds the function table that formulas resolve names against, plus the caches that
        /// Compile uses when HasCache is set.
        /// </summary>
        public ParserContext Context { get; private set; }

        /// <summary>
        /// Uses a context shared between simulators; its functions must already be registered.
        /// </summary>
        public FormulaParser(WowSimulator sim, ParserContext context)
        {
            _sim = sim;
            Context = context;
        }

        /// <summary>
        /// Builds a private context from the player's arrays, lookups, functions and stats.
        /// </summary>
        public FormulaParser(WowSimulator sim, PlayerMetadata metadata)
        {
            _sim = sim;
            Context = new ParserContext();
            Context.Initialize();
            // ParseFunctions only waits for names that are themselves pending, so arrays and
            // lookups have to be in the context before it runs; lookups resolve array names from
            // the metadata list, not from the context.
            ParseArrays(Context, metadata.Arrays);
            ParseLookups(Context, metadata.Lookups, metadata.Arrays);
            ParseFunctions(Context, metadata.Functions, metadata.StatCalculations);
        }

        #region Cached formulas

        /// <summary>
        /// The regen flags, cooldownSpell and statBuff are passed only to the expression cache;
        /// they do not affect compilation. The identifier enters the cache key and is what lets a
        /// formula with extra attachments be cached.
        /// </summary>
        public int ParseDoubleFormula(string spellName, string propName, FormulaJson formula, SpellAction cooldownSpell = null, bool powerRegen = false, bool altPowerRegen = false,
            Func<Expression, Dictionary<string, ParameterExpression>, List<KeyValuePair<string, List<Expression>>>, List<Expression>> extraAttachments = null,
            string identifier = null, BuffEffect statBuff = null)
        {
            if (formula == null)
                return -1;

            // Collects every function the formula uses; on a cache hit Compile copies the stored
            // list in, so the simulator receives the same calls either way.
            var calls = new List<KeyValuePair<string, List<Expression>>>();
            var func = Compile(spellName, propName, formula, "double", VariableTypes.Double, typeof(double), x => x, extraAttachments, identifier, calls, Context.DoubleFuncCache);
            return _sim.AddToExpressionCache(func, propName, calls, spellName, formula.ToString(propName), powerRegen, altPowerRegen, cooldownSpell, statBuff);
        }

        public int ParseIntFormula(string spellName, string propName, FormulaJson formula)
        {
            if (formula == null)
                return -1;

            var calls = new List<KeyValuePair<string, List<Expression>>>();
            // Int and ms formulas share IntFuncCache; the "int" and "ms" prefixes in the key keep
            // identical texts apart.
            var func = Compile(spellName, propName, formula, "int", VariableTypes.Int, typeof(int), x => x, null, null, calls, Context.IntFuncCache);
            return _sim.AddToExpressionCache(func, propName, calls, spellName, formula.ToString(propName));
        }

        /// <summary>
        /// When required is false, a formula object with no text counts as no formula.
        /// </summary>
        public int ParseBooleanFormula(string spellName, string propName, FormulaJson formula, bool required = true)
        {
            // With required false, a formula object holding only whitespace and no steps is
            // treated like a missing one and gets -1.
            if (formula == null || (!required && IsEmpty(formula)))
                return -1;

            var calls = new List<KeyValuePair<string, List<Expression>>>();
            var func = Compile(spellName, propName, formula, "bool", VariableTypes.Bool, typeof(bool), x => x, null, null, calls, Context.BoolFuncCache);
            return _sim.AddToExpressionCache(func, propName, calls, spellName, formula.ToString(propName, true));
        }

        /// <summary>
        /// The formula gives seconds; extra attachments work on the seconds value, and the result is
        /// rounded to whole milliseconds.
        /// </summary>
        public int ParseSecFormulaAsMs(string spellName, string propName, FormulaJson formula,
            Func<Expression, Dictionary<string, ParameterExpression>, List<KeyValuePair<string, List<Expression>>>, List<Expression>> extraAttachments = null,
            SpellAction cooldownSpell = null, string identifier = null)
        {
            if (formula == null)
                return -1;

            var calls = new List<KeyValuePair<string, List<Expression>>>();
            // The body is built and typed as double, and SecToMs converts the final value to int,
            // e.g. 1.5 seconds becomes 1500. Attachments therefore see seconds, not milliseconds.
            var func = Compile(spellName, propName, formula, "ms", VariableTypes.Double, typeof(double), SecToMs, extraAttachments, identifier, calls, Context.IntFuncCache);
            return _sim.AddToExpressionCache(func, propName, calls, spellName, formula.ToString(propName), cooldownSpell: cooldownSpell);
        }

        #endregion

        #region Uncached formulas

        /// <summary>
        /// A missing formula gives a function that returns zero.
        /// </summary>
        public Func<WowSimulator, double> ParseDoubleFormulaNoCache(string spellName, string propName, FormulaJson formula)
        {
            if (formula == null)
                return ZeroDouble;

            // Not registered with the simulator and the call list is discarded, but Compile can
            // still return a delegate from the shared context cache.
            return Compile(spellName, propName, formula, "double", VariableTypes.Double, typeof(double), x => x, null, null, new List<KeyValuePair<string, List<Expression>>>(), Context.DoubleFuncCache);
        }

        /// <summary>
        /// A missing formula gives a function that returns zero.
        /// </summary>
        public Func<WowSimulator, int> ParseIntFormulaNoCache(string spellName, string propName, FormulaJson formula)
        {
            if (formula == null)
                return sim => 0;

            return Compile(spellName, propName, formula, "int", VariableTypes.Int, typeof(int), x => x, null, null, new List<KeyValuePair<string, List<Expression>>>(), Context.IntFuncCache);
        }

        /// <summary>
        /// A missing formula gives null, which callers treat as "no condition".
        /// </summary>
        public Func<WowSimulator, bool> ParseBooleanFormulaNoCache(string spellName, string propName, FormulaJson formula, bool required = true)
        {
            // Unlike the numeric forms, no default delegate is made here.
            if (formula == null || (!required && IsEmpty(formula)))
                return null;

            return Compile(spellName, propName, formula, "bool", VariableTypes.Bool, typeof(bool), x => x, null, null, new List<KeyValuePair<string, List<Expression>>>(), Context.BoolFuncCache);
        }

        /// <summary>
        /// A missing formula gives a function that returns zero.
        /// </summary>
        public Func<WowSimulator, int> ParseSecFormulaAsMsNoCache(string spellName, string propName, FormulaJson formula)
        {
            if (formula == null)
                return sim => 0;

            return Compile(spellName, propName, formula, "ms", VariableTypes.Double, typeof(double), SecToMs, null, null, new List<KeyValuePair<string, List<Expression>>>(), Context.IntFuncCache);
        }

        #endregion

        /// <summary>
        /// Parses and compiles one formula, filling calls with every function it uses. With a shared
        /// context the parse result and the delegate are cached under the formula's unique text, the
        /// result kind and the identifier; a formula with extra attachments is only cached when it
        /// has an identifier.
        /// </summary>
        private Func<WowSimulator, T> Compile<T>(string spellName, string propName, FormulaJson formula, string kind, VariableTypes keyType, Type resultType, Func<Expression, Expression> finish,
            Func<Expression, Dictionary<string, ParameterExpression>, List<KeyValuePair<string, List<Expression>>>, List<Expression>> extraAttachments, string identifier,
            List<KeyValuePair<string, List<Expression>>> calls, ConcurrentDictionary<string, Func<WowSimulator, T>> cache)
        {
            // Attachments are code outside the formula text, so the text alone cannot tell two
            // attachment sets apart; only the identifier, which goes into the key, can.
            var useCache = Context.HasCache && (extraAttachments == null || identifier != null);
            string key = null;
            if (useCache)
            {
                key = kind + "::" + formula.ToUniqueString(keyType, propName, identifier);
                // Both caches must hit: the LambdaCache entry provides the list of called
                // functions and the typed cache provides the delegate.
                if (Context.LambdaCache.TryGetValue(key, out var info) && cache.TryGetValue(key, out var cached))
                {
                    calls.AddRange(info.CalledMethods);
                    return cached;
                }
            }

            // A fresh parameter per compile; vars maps names that formula text can use to
            // expressions, starting with the simulator.
            var sim = Expression.Parameter(typeof(WowSimulator), SimVariable);
            var vars = new Dictionary<string, ParameterExpression> { [SimVariable] = sim };
            Expression<Func<WowSimulator, T>> lambda;
            try
            {
                var body = BuildBody(Context, formula, propName, resultType, vars, calls, extraAttachments);
                lambda = Expression.Lambda<Func<WowSimulator, T>>(finish(body), sim);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidOperationException || ex is ArgumentException)
            {
                throw new ChillFormatException($"Error in formula {propName}{(spellName != null ? " of " + spellName : "")}: {ex.Message}", ex);
            }
            // Compilation runs outside the try, so its errors are not rewrapped.
            var func = lambda.Compile();

            if (useCache)
            {
                // Stores a copy of calls, so later additions by the caller do not change the
                // cached list.
                Context.LambdaCache[key] = new FormulaFunctionInfo { Name = key, Lambda = lambda, CalledMethods = calls.ToList() };
                // If another thread stored a delegate for this key first, GetOrAdd returns that
                // one and this compiled delegate is dropped.
                func = cache.GetOrAdd(key, func);
            }
            return func;
        }

        private static Expression SecToMs(Expression seconds)
        {
            // Convert.ToInt32 rounds to the nearest integer with halves going to the even number,
            // so 2.5 ms becomes 2 and 3.5 ms becomes 4; values beyond the int range throw
            // OverflowException when the delegate runs.
            return Expression.Call(typeof(Convert).GetMethod(nameof(Convert.ToInt32), new[] { typeof(double) }), Expression.Multiply(seconds, Expression.Constant(1000d)));
        }

        private static bool IsEmpty(FormulaJson formula)
        {
            // Whitespace-only text counts as no text; a formula with at least one step is never
            // empty.
            return string.IsNullOrWhiteSpace(formula.Formula) && !(formula.Steps?.Count > 0);
        }

        /// <summary>
        /// Builds a block whose value is the result variable. Each step assigns its Var, or the
        /// result when it has none, and runs only if its Condition holds. Declared variables take
        /// their declared type, others the type of their first value. When no step assigns the
        /// result, the variable of the last step is the result. Extra attachments run last and may
        /// modify the result.
        /// </summary>
        private static Expression BuildBody(ParserContext ctx, FormulaJson formula, string resultName, Type resultType,
            Dictionary<string, ParameterExpression> vars, List<KeyValuePair<string, List<Expression>>> calls,
            Func<Expression, Dictionary<string, ParameterExpression>, List<KeyValuePair<string, List<Expression>>>, List<Expression>> extraAttachments)
        {
            resultName = resultName ?? "Output";
            // A formula without steps is treated as a single step, itself; its own Variables are
            // read separately below, which is why the step list skips it there.
            var steps = (formula.Steps?.Count > 0) ? formula.Steps : new List<FormulaJson> { formula };
            // Block variables start at their default, so if every step is conditional and none
            // runs, the result is 0 or false.
            var result = Expression.Variable(resultType, resultName);
            var locals = new List<ParameterExpression> { result };
            var exprs = new List<Expression>();

            // The result can be read by later steps under its name, unless a function has that name.
            if (!ctx.FunctionInfo.ContainsKey(resultName) && !vars.ContainsKey(resultName))
                vars[resultName] = result;

            // Declarations on the formula come before those on the steps; the first declaration of
            // a name wins, and names already bound (the simulator, parameters, the result) are
            // skipped.
            foreach (var variable in (formula.Variables ?? new List<VariableJson>()).Concat(steps.Where(x => x != formula).SelectMany(x => x.Variables ?? new List<VariableJson>())))
            {
                if (variable?.Name == null || vars.ContainsKey(variable.Name))
                    continue;
                var local = Expression.Variable(variable.Type.ToRealType(), variable.Name);
                vars[variable.Name] = local;
                locals.Add(local);
            }

            var parser = new ExpressionParser(ctx, vars);
            var assignsResult = false;
            ParameterExpression last = null;
            foreach (var step in steps)
            {
                // Checked before parsing, so an empty step fails with a clear message instead of
                // an error from the expression parser.
                if (string.IsNullOrWhiteSpace(step.Formula))
                    throw new ChillFormatException("A formula step has no right-hand side.");

                // The value is parsed before the target is chosen, so an undeclared variable can
                // take the type of its first value.
                var value = parser.Parse(step.Formula, calls);
                var name = step.Var ?? resultName;
                ParameterExpression target;
                // A step with no Var, or with Var equal to the result name, writes the result.
                if (name == resultName)
                {
                    target = result;
                    assignsResult = true;
                }
                else if (!vars.TryGetValue(name, out target))
                {
                    // The first assignment fixes the type; later assignments are converted to it,
                    // e.g. a variable first set to 1 (int) and later to 2.7 stores 3.
                    target = Expression.Variable(value.Type, name);
                    vars[name] = target;
                    locals.Add(target);
                }

                Expression assign = Expression.Assign(target, ConvertTo(value, target.Type, name));
                // When the condition is false the target keeps its previous value, or its default
                // if nothing set it yet.
                if (!string.IsNullOrWhiteSpace(step.Condition))
                {
                    var condition = parser.Parse(step.Condition, calls);
                    if (condition.Type != typeof(bool))
                        throw new ChillFormatException("The condition of " + name + " must be true or false: " + step.Condition);
                    assign = Expression.IfThen(condition, assign);
                }
                exprs.Add(assign);
                // Tracked even for conditional steps, so a fallback result can come from a
                // variable that was never assigned.
                last = target;
            }

            // Example: steps a = 2 and b = a * 3 with no result step give a result of b, which is
            // 6.
            if (!assignsResult && last != null)
                exprs.Add(Expression.Assign(result, ConvertTo(last, resultType, resultName)));

            // Attachments receive the result variable, all variables and the call list; their
            // expressions run after every step, so they can read and overwrite the result and add
            // calls.
            if (extraAttachments != null)
                exprs.AddRange(extraAttachments(result, vars, calls));

            // The last expression of a block is its value, so the block evaluates to the result.
            exprs.Add(result);
            return Expression.Block(resultType, locals, exprs);
        }

        /// <summary>
        /// Numbers convert between int and double, rounding to the nearest whole number; any other
        /// type must match exactly.
        /// </summary>
        private static Expression ConvertTo(Expression value, Type type, string name)
        {
            if (value.Type == type)
                return value;
            // Double to int rounds through Convert.ToInt32, e.g. 2.5 becomes 2 and 2.6 becomes 3.
            if (type == typeof(int) && value.Type == typeof(double))
                return Expression.Call(typeof(Convert).GetMethod(nameof(Convert.ToInt32), new[] { typeof(double) }), value);
            // After the two checks above, the only number pair left here is int to double, which
            // is a plain cast.
            if ((type == typeof(int) || type == typeof(double)) && (value.Type == typeof(int) || value.Type == typeof(double)))
                return Expression.Convert(value, type);
            throw new ChillFormatException($"{name} must be of type {type.Name}, but its formula gives {value.Type.Name}.");
        }

        #region Arrays, lookups and functions

        /// <summary>
        /// Registers each array as a function of its index that returns Data[index].
        /// </summary>
        public static void ParseArrays(ParserContext ctx, List<ArrayJson> arrays)
        {
            if (arrays == null)
                return;

            foreach (var array in arrays)
            {
                // An index declared with another numeric type is cast to int, which truncates,
                // e.g. 2.9 reads Data[2]. An index outside Data throws IndexOutOfRangeException
                // when the formula runs.
                var indexType = array.Index?.Type.ToRealType() ?? typeof(int);
                var index = Expression.Parameter(indexType, array.Index?.Name ?? "index");
                Expression position = indexType == typeof(int) ? (Expression)index : Expression.Convert(index, typeof(int));
                var lambda = Expression.Lambda(Expression.ArrayIndex(Expression.Constant(array.Data, typeof(double[])), position), index);

                // A later array with the same name replaces an earlier one; arrays take no
                // implicit parameters.
                ctx.FunctionInfo[array.Name] = new FormulaFunctionInfo
                {
                    Name = array.Name,
                    Lambda = lambda,
                    ParameterTypes = new List<Type> { indexType },
                    CalledMethods = new List<KeyValuePair<string, List<Expression>>>(),
                    IsSimple = true,
                };
            }
        }

        /// <summary>
        /// Registers each lookup as a function of its key; an Array lookup takes the index into the
        /// array as a second parameter. A key that is not in the data gives the value type's default.
        /// </summary>
        public static void ParseLookups(ParserContext ctx, List<LookupJson> lookups, List<ArrayJson> arrays)
        {
            if (lookups == null)
                return;

            foreach (var lookup in lookups)
            {
                var keyType = lookup.Key?.Type.ToRealType() ?? typeof(string);
                var valueType = lookup.ValueType.ToRealType();
                // Built by reflection so the generated call can use the typed Lookup helpers for
                // whatever key and value types the lookup declares.
                var data = (IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(keyType, valueType));
                if (lookup.Data != null)
                {
                    foreach (var pair in lookup.Data)
                    {
                        // Keys and values are parsed once, here; a duplicate key keeps its last
                        // value.
                        data[ParseValue(lookup.Name, pair.Key, keyType)] = lookup.ValueType == LookupValueTypes.Array
                            ? ParseArrayValue(lookup.Name, pair.Value, arrays)
                            : ParseValue(lookup.Name, pair.Value, valueType);
                    }
                }

                var key = Expression.Parameter(keyType, lookup.Key?.Name ?? "key");
                var parameters = new List<ParameterExpression> { key };
                Expression body;
                // Array lookups take the key and an index; a missing key gives 0, while a bad
                // index on a found array throws IndexOutOfRangeException at run time.
                if (lookup.ValueType == LookupValueTypes.Array)
                {
                    var index = Expression.Parameter(typeof(int), "index");
                    parameters.Add(index);
                    body = Expression.Call(_lookupArrayMethod.MakeGenericMethod(keyType), Expression.Constant(data), key, index);
                }
                else
                {
                    // A missing key gives default: 0 for numbers, false for bool, null for
                    // strings.
                    body = Expression.Call(_lookupMethod.MakeGenericMethod(keyType, valueType), Expression.Constant(data), key);
                }

                ctx.FunctionInfo[lookup.Name] = new FormulaFunctionInfo
                {
                    Name = lookup.Name,
                    Lambda = Expression.Lambda(body, parameters),
                    ParameterTypes = parameters.Select(x => x.Type).ToList(),
                    CalledMethods = new List<KeyValuePair<string, List<Expression>>>(),
                    IsSimple = true,
                };
            }
        }

        /// <summary>
        /// Resolved once by reflection and closed over the key and value types per lookup in
        /// ParseLookups.
        /// </summary>
        private static readonly MethodInfo _lookupMethod = typeof(FormulaParser).GetMethod(nameof(Lookup), BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly MethodInfo _lookupArrayMethod = typeof(FormulaParser).GetMethod(nameof(LookupArray), BindingFlags.NonPublic | BindingFlags.Static);

        private static TValue Lookup<TKey, TValue>(Dictionary<TKey, TValue> data, TKey key)
        {
            return data.TryGetValue(key, out var value) ? value : default;
        }

        private static double LookupArray<TKey>(Dictionary<TKey, double[]> data, TKey key, int index)
        {
            return data.TryGetValue(key, out var value) ? value[index] : 0;
        }

        /// <summary>
        /// Numbers use the invariant culture, so "1.5" parses the same on every machine; enums
        /// ignore case. Text that does not parse throws FormatException from the parse call.
        /// </summary>
        private static object ParseValue(string lookupName, string text, Type type)
        {
            if (type == typeof(string))
                return text;
            if (type == typeof(double))
                return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(int))
                return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type == typeof(bool))
                return bool.Parse(text);
            if (type.IsEnum)
                return Enum.Parse(type, text, ignoreCase: true);
            throw new ChillFormatException($"Lookup {lookupName} cannot use values of type {type.Name}.");
        }

        /// <summary>
        /// The value is either the name of an array or a list of numbers such as "[1, 2, 3]".
        /// </summary>
        private static double[] ParseArrayValue(string lookupName, string text, List<ArrayJson> arrays)
        {
            text = text?.Trim() ?? "";
            if (text.StartsWith("["))
            {
                // "[1, 2, 3]" loses its brackets and splits on commas into {1, 2, 3};
                // NumberStyles.Float allows the spaces around each number, and "[]" gives an empty
                // array.
                return text.Trim('[', ']').Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => double.Parse(x, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
            }

            // The first array with that name is used.
            var array = arrays?.FirstOrDefault(x => x.Name == text);
            if (array == null)
                throw new ChillFormatException($"Lookup {lookupName} refers to an unknown array: {text}");
            return array.Data;
        }

        private class PendingFunction
        {
            public string Name;
            public FormulaJson Body;
            public Type ReturnType;
            public List<VariableJson> Parameters;
            /// <summary>
            /// Names the body refers to, without the function's own name; filled in before ordering
            /// starts.
            /// </summary>
            public HashSet<string> Uses;
        }

        /// <summary>
        /// Registers each stat as a parameterless function Total&lt;Stat&gt; and each custom function
        /// under its name. Both take the simulator as an implicit parameter. They are compiled in
        /// dependency order, so a body can use any other function or stat that does not use it back.
        /// </summary>
        public static void ParseFunctions(ParserContext ctx, List<FuncJson> functions, List<StatJson> stats)
        {
            var pending = new Dictionary<string, PendingFunction>();
            foreach (var stat in stats ?? new List<StatJson>())
            {
                // Stats return double and take no parameters; a custom function with the same name
                // replaces the stat because it is added later.
                pending[stat.Name] = new PendingFunction { Name = stat.Name, Body = stat.Value, ReturnType = typeof(double), Parameters = new List<VariableJson>() };
            }
            foreach (var func in functions ?? new List<FuncJson>())
            {
                pending[func.Name] = new PendingFunction { Name = func.Name, Body = func.Result, ReturnType = func.Type.ToRealType(), Parameters = func.Parameters ?? new List<VariableJson>() };
            }
            foreach (var func in pending.Values)
            {
                if (func.Body == null)
                    throw new ChillFormatException("Function " + func.Name + " has no body.");
                func.Uses = func.Body.GetContainedVariables();
                // Removed so that using its own name, which reads its result, does not wait on
                // itself forever.
                func.Uses.Remove(func.Name);
            }

            var order = pending.Values.ToList();
            while (order.Count > 0)
            {
                // A function is ready when none of its names is still pending; names of arrays,
                // lookups or functions compiled in earlier rounds do not hold it back. With A
                // using B, B compiles in the first round and A in the second.
                var ready = order.Where(x => !x.Uses.Any(pending.ContainsKey)).ToList();
                if (ready.Count == 0)
                    throw new ChillFormatException("These functions refer to each other in a circle: " + string.Join(", ", order.Select(x => x.Name)));

                foreach (var func in ready)
                {
                    // Registered before the next round so that functions depending on it find it
                    // in the table while parsing.
                    ctx.FunctionInfo[func.Name] = CompileFunction(ctx, func);
                    pending.Remove(func.Name);
                    order.Remove(func);
                }
            }
        }

        private static FormulaFunctionInfo CompileFunction(ParserContext ctx, PendingFunction func)
        {
            var sim = Expression.Parameter(typeof(WowSimulator), SimVariable);
            var vars = new Dictionary<string, ParameterExpression> { [SimVariable] = sim };
            var parameters = new List<ParameterExpression>();
            foreach (var par in func.Parameters)
            {
                var parameter = Expression.Parameter(par.Type.ToRealType(), par.Name);
                vars[par.Name] = parameter;
                parameters.Add(parameter);
            }

            var calls = new List<KeyValuePair<string, List<Expression>>>();
            LambdaExpression lambda;
            try
            {
                var body = BuildBody(ctx, func.Body, func.Name, func.ReturnType, vars, calls, null);
                // Declared parameters come first and the simulator last, matching
                // ImplicitParameters, which passes the simulator after the written arguments.
                lambda = Expression.Lambda(body, parameters.Concat(new[] { sim }));
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidOperationException || ex is ArgumentException)
            {
                throw new ChillFormatException($"Error in function {func.Name}: {ex.Message}", ex);
            }

            // The expression cache reads the arguments of cacheable calls as constants. Inside a
            // function they may be parameters, and then the function must count as dynamic.
            var isDynamic = calls.Any(x => ctx.FunctionInfo.TryGetValue(x.Key, out var called) && called.IsCacheable && x.Value != null &&
                x.Value.Take(called.ParameterTypes.Count).Any(arg => !(arg is ConstantExpression)));

            // IsSimple and IsCacheable stay false for stats and custom functions.
            return new FormulaFunctionInfo
            {
                Name = func.Name,
                Lambda = lambda,
                ParameterTypes = parameters.Select(x => x.Type).ToList(),
                ImplicitParameters = new List<string> { SimVariable },
                CalledMethods = calls,
                IsDynamic = isDynamic,
            };
        }

        #endregion
    }
}
