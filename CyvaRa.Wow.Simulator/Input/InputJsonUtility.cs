/*
 * Shared validation helpers for the input JSON objects. ValidateObject walks an ObjectMetadata's
 * property list, reads each value by reflection, checks it with ValidateProperty, then recurses
 * into nested IValidatedEntity values and list items through Validate. Every path returns the
 * first error message it finds, or null when nothing fails, so each level stops at the first
 * problem. The name checks are public so the editor can apply the same rules.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
    public static class InputJsonUtility
    {
        /// <summary>
        /// Code names must start with an uppercase ASCII letter and may contain only ASCII letters
        /// and digits, so underscores are rejected. For example, "FireBlast" passes and "fireBlast"
        /// fails.
        /// </summary>
        private static readonly Regex _codeNameReg = new Regex("^[A-Z][A-Za-z0-9]*$");
        /// <summary>
        /// Variable names may start with a letter of either case but otherwise follow the code-name
        /// rule.
        /// </summary>
        private static readonly Regex _varNameReg = new Regex("^[a-zA-Z][A-Za-z0-9]*$");

        /// <summary>Used to validate code names in the user interface.</summary>
        public static bool IsValidCodeName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            // The 50-character limit is checked before the regex, so a 51-character name fails
            // even when its pattern is valid.
            if (name.Length > 50)
                return false;
            if (!_codeNameReg.IsMatch(name))
                return false;

            return true;
        }

        /// <summary>Used to validate variable names in the user interface.</summary>
        public static bool IsValidVariableName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            if (name.Length > 50)
                return false;
            if (!_varNameReg.IsMatch(name))
                return false;

            return true;
        }

        /// <summary>
        /// ValidateAll is enumerated lazily, so checks after the first non-null message never run.
        /// Null entries, such as a passing nested Validate call, are skipped.
        /// </summary>
        public static string Validate(this IValidatedEntity entity, bool create)
        {
            return entity.ValidateAll(create).FirstOrDefault(x => x != null);
        }

        public static string ValidateObject(this ObjectMetadata metadata, object obj, bool create)
        {
            foreach (var prop in metadata.Properties)
            {
                // When create is true, only properties flagged ValidateOnCreate are checked. Their
                // nested entities are validated with create as well.
                if (create && !prop.ValidateOnCreate)
                    continue;
                // GetField finds only fields, so every metadata Name must match a public field on
                // metadata.Type.
                var val = metadata.Type.GetField(prop.Name).GetValue(obj);
                var err = ValidateProperty(metadata, prop, val);
                if (err != null) return err;
                // For list properties, every item that is an IValidatedEntity is validated, and
                // the first failing item ends the walk. Items of other types are skipped.
                if (prop.IsList || prop.IsActionList)
                {
                    if (val is IEnumerable vals)
                    {
                        foreach (var item in vals)
                        {
                            if (item is IValidatedEntity entity)
                            {
                                err = entity.Validate(create);
                                if (err != null) return err;
                            }
                        }
                    }
                }
                else
                {
                    // Non-list values that are themselves validated entities, such as a
                    // FormulaJson body, are checked recursively.
                    if (val is IValidatedEntity entity)
                    {
                        err = entity.Validate(create);
                        if (err != null) return err;
                    }
                }
            }
            return null;
        }

        public static string ValidateProperty(this ObjectMetadata metadata, string propName, object val)
        {
            // Looks up the property by exact, case-sensitive name. An unknown name returns a
            // message rather than throwing.
            var prop = metadata.Properties.FirstOrDefault(x => x.Name == propName);
            if (prop == null) return "Unknown property name: " + propName;
            return ValidateProperty(metadata, prop, val);
        }

        public static string ValidateProperty(this ObjectMetadata metadata, PropertyMetadata prop, object val)
        {
            // The checks run in a fixed order and the first failure is returned. A required
            // property that is empty therefore reports only "is required", even if other rules
            // would also fail.
            if (prop.Required && IsEmptyValue(metadata, prop, val))
                return $"{metadata.Title} {prop.DisplayName} is required.";

            // The value is cast to string, so only string properties may set IsIdentifier or
            // IsVariableIdentifier.
            if (prop.IsIdentifier && val != null && !IsValidCodeName((string)val))
                return $"{metadata.Title} {prop.DisplayName} must start with a capital letter, contain only letters and numbers, and be 50 characters or less.";

            if (prop.IsVariableIdentifier && val != null && !IsValidVariableName((string)val))
                return $"{metadata.Title} {prop.DisplayName} must start with a letter, contain only letters and numbers, and be 50 characters or less.";

            // A MaxLength of 0 means no length limit. Non-string values skip this check.
            if (prop.MaxLength > 0 && val != null && val is string && ((string)val).Length > prop.MaxLength)
                return $"{metadata.Title} {prop.DisplayName} must be {prop.MaxLength} characters or less.";

            if (prop.IsSingleLineFormula && val != null)
            {
                // A single-line formula may carry only a right-hand side. Any Var, Condition or
                // non-empty Steps makes it fail.
                var formula = val as FormulaJson;
                if (!string.IsNullOrEmpty(formula.Var) || !string.IsNullOrEmpty(formula.Condition) || formula.Steps?.Count > 0)
                    return $"{metadata.Title} {prop.DisplayName} must be a single-line formula.";
            }

            if (prop.Range != null)
            {
                var num = Convert.ToDouble(val);
                if (num < prop.Range[0] || num > prop.Range[1])
                    return $"{metadata.Title} {prop.DisplayName} must be between {prop.Range[0]} and {prop.Range[1]}.";
            }

            return null;
        }

        public static string ValidateRequired(this ObjectMetadata metadata, string propName, object val)
        {
            var prop = metadata.Properties.FirstOrDefault(x => x.Name == propName);
            if (prop == null) return "Unknown property name: " + propName;
            // Checks only emptiness, skipping the identifier, length, formula and range rules in
            // ValidateProperty.
            if (IsEmptyValue(metadata, prop, val))
                return $"{metadata.Title} {prop.DisplayName} is required.";
            return null;
        }

        private static bool IsEmptyValue(ObjectMetadata metadata, PropertyMetadata prop, object val)
        {
            if (val == null)
                return true;
            
            // A string counts as empty only when it is null or "". A string of spaces counts as
            // present.
            if (val is string) 
                return string.IsNullOrEmpty((string)val);

            // List-like properties count as empty when enumerating them yields no items. Counting
            // by enumeration works for any IEnumerable, not just collections with a Count.
            if (prop.IsList || prop.IsActionList || prop.IsStringList || prop.IsIntList || prop.IsEnumList)
            {
                int count = 0;
                foreach(var item in (IEnumerable)val)
                {
                    count++;
                }
                return count == 0;
            }

            // NullValue lets a non-null placeholder count as empty. For example, if NullValue is
            // "None", an enum value whose ToString is "None" fails a Required check.
            if (prop.NullValue != null && val.ToString() == prop.NullValue)
                return true;

            return false;
        }
    }
}
