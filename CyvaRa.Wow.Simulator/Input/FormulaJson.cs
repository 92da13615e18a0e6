using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
    /// <summary>
    /// An editable formula: either a single right-hand side with optional assignee and condition,
    /// or a list of steps, never both once ValidateAll has run.
    /// </summary>
    public class FormulaJson : IValidatedEntity
    {
        /// Set to a non-empty value to save the result of the right-hand side to a variable.
        public string Var;
        /// The right-hand side of the formula.
        public string Formula;
        /// Optional. When not null, the statement is only evaluated if the condition expression evaluates to true.
        public string Condition;
        /// Include any variables declared in this formula using this list.
        public List<VariableJson> Variables;
        /// Optional. When not null, this collection defines the steps in a multi-step formula. When null, the values from the right-hand side is used.
        public List<FormulaJson> Steps;

        private static readonly Regex _itemVariableReg = new Regex(@"(^|[^a-zA-Z0-9_])(ItemScaleCoefficient|ItemBudget|ItemRatingMultiplier)($|[^a-zA-Z0-9_])");

        public FormulaJson()
        {
            Variables = new List<VariableJson>();
        }

        /// <summary>
        /// Normalizes fields in place before checking, so it changes the object even when create is
        /// true. Returns null entries for children without errors; callers take the first non-null.
        /// </summary>
        public IEnumerable<string> ValidateAll(bool create)
        {
            // Set empty strings to null.
            if (Var?.Trim() == "")
                Var = null;
            // Whitespace-only text counts as absent, so later null checks treat "  " the same as
            // missing.
            if (Formula?.Trim() == "")
                Formula = null;
            if (Condition?.Trim() == "")
                Condition = null;

            // Drop "Steps" when empty or when there is a right-hand side.
            if (Formula != null || Steps?.Count == 0)
                Steps = null;

            // If we're doing a multi-step formula, the condition and assignee should only live in the steps, not at the higher level.
            if (Formula == null && Steps != null)
            {
                // Clearing these keeps the parent from being read as a conditional assignment
                // wrapping the steps.
                Var = null;
                Condition = null;
            }

            // On create only the normalization runs; no errors are reported for the formula or its
            // children.
            if (create)
                yield break;

            // The left-hand side is optional in many scenarios, in which case we 
            // calculate a result value using the right-hand side and use it to set 
            // an arbitrary variable name such as "Output".
            if (Var != null && Formula == null)
                yield return "If a Formula has a left-hand side it must also have a right-hand side. Left-hand side: " + Var;

            // The condition is optional in all scenarios, but allowed in a lot of places, in
            // which case we only want to perform the main formula (right-hand side) when the
            // condition evaluates to true.
            if (Condition != null && Formula == null)
                yield return "If a Formula has a condition it must also have a right-hand side. Condition: " + Condition;

            // If() is used so a null Variables list is iterated as empty.
            foreach (var variable in Variables.If())
            {
                yield return InputJsonUtility.Validate(variable, create);
            }
            if (Steps != null)
            {
                foreach (var step in Steps)
                {
                    yield return InputJsonUtility.Validate(step, create);
                }
            }
        }

        /// Get a distinct set of names for variables in this formula (including steps) and its child steps.
        public HashSet<string> GetContainedVariables()
        {
            HashSet<string> ret = new HashSet<string>();
            GetContainedVariables(ret);
            return ret;
        }

        private void GetContainedVariables(HashSet<string> ret)
        {
            if (Condition != null)
            {
                GetContainedVariables(ret, Condition);
            }
            if (Formula != null)
            {
                GetContainedVariables(ret, Formula);
            }
            if (Steps != null)
            {
                foreach (var step in Steps)
                {
                    step.GetContainedVariables(ret);
                }
            }
        }

        /// <summary>
        /// Scans for runs of letters, digits and underscores and adds each run as a name, so
        /// numbers such as "2" and function names are added too. Example: "a+b2*3" yields a, b2 and
        /// 3.
        /// </summary>
        private void GetContainedVariables(HashSet<string> ret, string text)
        {
            bool collectingVarName = false;
            char c;

            var varName = new StringBuilder();

            for (int i = 0; i < text.Length; i++)
            {
                c = text[i];
                bool isNameChar = char.IsLetterOrDigit(c) || c == '_';

                // char.IsLetterOrDigit accepts non-ASCII letters, unlike the regexes used by
                // ContainsVariable.
                if(isNameChar)
                {
                    if (!collectingVarName)
                    {
                        collectingVarName = true;
                        varName.Clear();
                    }
                    varName.Append(c);
                }
                if (collectingVarName)
                {
                    // Checking the last index ends a name that runs to the end of the text, which
                    // the loop would otherwise never flush.
                    if(!isNameChar || i == text.Length - 1)
                    {
                        collectingVarName = false;
                        ret.Add(varName.ToString());
                    }
                }
            }
        }

        /// <summary>Returns true if this formula or any of the steps contain the specified variable name. Requires case-sensitive, exact match of variable name.</summary>
        /// <param name="name">Name to check for.</param>
        public bool ContainsVariable(string name)
        {
            // The name goes into the pattern unescaped, so regex characters in it change the
            // match.
            var reg = new Regex(@"(^|[^a-zA-Z0-9_])" + name + @"($|[^a-zA-Z0-9_])");
            return ContainsVariable(reg);
        }

        /// <returns>True if the formula references ItemBudget, ItemScaleCoefficient, or ItemRatingMultiplier.</returns>
        public bool ContainsItemLevelVariable()
        {
            return ContainsVariable(_itemVariableReg);
        }

        /// <summary>
        /// Checks this formula's condition and right-hand side, then each step depth-first,
        /// stopping at the first match.
        /// </summary>
        private bool ContainsVariable(Regex reg)
        {
            if(Condition != null && reg.IsMatch(Condition))
            {
                return true;
            }
            if (Formula != null && reg.IsMatch(Formula))
            {
                return true;
            }
            if (Steps != null)
            {
                foreach (var step in Steps)
                {
                    if (step.ContainsVariable(reg))
                    {
                        return true; //recursion
                    }
                }
            }
            return false;
        }

        /// <summary>This format is intentionally more verbose than ToString to avoid collisions. It is intended for use as a cache key.</summary>
        public string ToUniqueString(VariableTypes resultType, string resultName, string customKey = null)
        {
            var sb = new StringBuilder();
            if (customKey != null)
            {
                sb.Append("customkey::");
                sb.AppendLine(customKey);
            }
            // A formula without steps is treated as its own single step so both forms produce the
            // same layout.
            var steps = (Steps?.Count > 0) ? Steps : new List<FormulaJson>() { this };
            foreach (var step in steps)
            {
                if (step.Condition != null)
                {
                    sb.Append("if ");
                    sb.AppendLine(step.Condition);
                }
                // The step's own variable type is used when declared there; otherwise Constant.
                // Steps without Var use the caller's result type and name.
                if (step.Var != null && step.Variables != null)
                {
                    sb.Append((step.Variables.FirstOrDefault(x => x.Name == step.Var)?.Type ?? VariableTypes.Double));
                    sb.Append(" ");
                    sb.Append(step.Var);
                }
                else
                {
                    sb.Append(resultType);
                    sb.Append(" ");
                    sb.Append(resultName);
                }
                sb.Append(" = ");
                sb.AppendLine(step.Formula);
            }
            return sb.ToString();
        }

        public string ToString(string resultName, bool isSingleLineCondition = false)
        {
            var steps = (Steps?.Count > 0) ? Steps : new List<FormulaJson>() { this };
            // Padding is only a flag here: when no step has a Var, names are left out entirely and
            // each line starts with "= ".
            int padding = steps.Max(x => x.Var?.Length ?? 0);
            // resultName must not be null when any step has a Var.
            if (padding > 0)
                padding = Math.Max(padding, resultName.Length);
            var sb = new StringBuilder();
            bool isFirstStep = true;
            foreach (var step in steps)
            {
                if (!isFirstStep)
                    sb.AppendLine();
                if (step.Condition != null)
                {
                    sb.AppendLine("if " + step.Condition);
                    sb.Append("   ");
                }
                if (padding > 0)
                    sb.Append((step.Var ?? resultName) + " ");
                // A single-line condition renders as "if expr" in place of "= expr".
                sb.Append(isSingleLineCondition ? "if " : "= ");
                sb.Append(step.Formula);
                isFirstStep = false;
            }
            return sb.ToString();
        }
    }
}
