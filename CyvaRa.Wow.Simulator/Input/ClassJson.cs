/*
 * Defines one class or sub-spec for the simulator: its identity, a main and an alternate power
 * resource each described by min, max, start and regen formulas, plus attack range, execute range,
 * global cooldown and an expected-max-health formula. A set SubSpec takes precedence over Class:
 * Identifier and ToString both check it first, and ValidateAll clears Class once a SubSpec is
 * present, so validating changes the object. Field checks come from the static Metadata table via
 * InputJsonUtility.ValidateObject. ValidateAll adds the rule that Class and SubSpec cannot both be
 * None.
 */
using System.Collections.Generic;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
    public class ClassJson : IValidatedEntity
    {
        /// <summary>
        /// Either this or SubSpec must be set. After ValidateAll has been fully enumerated with a
        /// SubSpec present, this reads Classes.None.
        /// </summary>
        public Classes Class;
        public SubSpecs SubSpec;

        /// <summary>
        /// Main resource. It is Required with None registered as its null value, while the
        /// alternate resource below is optional.
        /// </summary>
        public PowerTypes PowerType;
        /// <summary>
        /// Each power formula is tagged Initialize in Metadata, so it is evaluated once at setup.
        /// PowerMax can still be shifted during a run by the MaxPower stat.
        /// </summary>
        public FormulaJson PowerMin;
        public FormulaJson PowerMax;
        public FormulaJson PowerStart;
        public FormulaJson PowerRegenPerSec;

        /// <summary>
        /// Optional second resource; its formulas carry the same Initialize evaluation tag as the
        /// main ones.
        /// </summary>
        public PowerTypes AlternatePowerType;
        public FormulaJson AlternatePowerMin;
        public FormulaJson AlternatePowerMax;
        public FormulaJson AlternatePowerStart;
        public FormulaJson AlternatePowerRegenPerSec;

        public FormulaJson AttackRangeYd;
        /// <summary>
        /// A fraction of target health, such as 0.2 for 20 percent, evaluated once at simulation
        /// start rather than on every check.
        /// </summary>
        public FormulaJson ExecuteRange;

        public FormulaJson GcdSec;
        /// <summary>
        /// A plain number rather than a formula, and optional; left unset, the field holds 0.
        /// </summary>
        public double MinGcdSec;

        /// <summary>
        /// Unlike the other formula fields, its Metadata entry sets no FormulaEvaluation and no
        /// Required flag.
        /// </summary>
        public FormulaJson ExpectedMaxHealthCalc;

        /// <summary>
        /// Returns the enum member name of SubSpec when one is set, otherwise that of Class; with
        /// SubSpec None and Class set, the Class name comes back. Because SubSpec wins, clearing
        /// Class in ValidateAll does not change this result.
        /// </summary>
        public string Identifier()
        {
            if (SubSpec != SubSpecs.None)
                return SubSpec.ToString();
            return Class.ToString();
        }

        public IEnumerable<string> ValidateAll(bool create)
        {
            // The metadata result comes first. The cross-field rule and the Class clearing run
            // only as the caller keeps enumerating.
            yield return InputJsonUtility.ValidateObject(Metadata, this, create);

            // Only both-None is an error; a lone Class or a lone SubSpec passes this check.
            if (Class == Classes.None && SubSpec == SubSpecs.None)
            {
                yield return "Either Class or Sub Spec must be specified.";
            }
            // If this class INCLUDES a sub-specialization, then clear out the Class
            if (SubSpec != SubSpecs.None)
            {
                // Because this sits in an iterator, the clearing only happens if the caller
                // enumerates past the last yield; a caller that stops after the first result
                // leaves Class as it was. It runs after the both-None check, and it runs whether
                // or not an error was yielded earlier.
                Class = Classes.None;
            }
        }

        /// <summary>
        /// Same precedence as Identifier, but uses ToDisplayText for a readable label instead of
        /// the enum member name.
        /// </summary>
        public override string ToString()
        {
            if (SubSpec != SubSpecs.None)
            {
                return SubSpec.ToDisplayText();
            }
            return Class.ToDisplayText();
        }

        #region Metadata

        /// <summary>
        /// Class and SubSpec carry no Required flag here; the either-or rule between them is
        /// checked in ValidateAll instead. Most formula entries use Initialize evaluation, meaning
        /// they are worked out once before the simulation starts, as their descriptions state.
        /// </summary>
        public static readonly ObjectMetadata Metadata = new ObjectMetadata {
            Title = "Class",
            Description = "Definition for a class or subspec.",
            Type = typeof(ClassJson),
            Properties = new List<PropertyMetadata>
            {
                new PropertyMetadata()
                {
                    Name = nameof(Class),
                    DisplayName = "Class",
                    Description = "The class that this describes.",
                    Type = typeof(Classes)
                },
                new PropertyMetadata()
                {
                    Name = nameof(SubSpec),
                    DisplayName = "Sub Spec",
                    Description = "The sub-spec that this describes. Some classes can be defined once (e.g. warriors), whereas others need separate definitions for each spec (e.g. druids).",
                    Type = typeof(SubSpecs)
                },
                new PropertyMetadata()
                {
                    Name = nameof(AttackRangeYd),
                    DisplayName = "Attack Range (yards)",
                    Description = "Attack range for this class/spec. Melee classes are usually 0, ranged classes should usually use a value equal to their shortest range spell. This is evaluated once at the start of the simulation.",
                    Type = typeof(FormulaJson),
                    FormulaEvaluation = FormulaEvaluationTypes.Initialize,
                    Required = true,
                },
                new PropertyMetadata()
                {
                    Name = nameof(ExecuteRange),
                    DisplayName = "Execute Range",
                    Description = "Percent of a target's health (entered as a decimal like 0.2) below which this class/spec is considered to be in execute range. This is evaluated once at the start of the simulation, and is important to improve performance and simplify rotation logic.",
                    Type = typeof(FormulaJson),
                    FormulaEvaluation = FormulaEvaluationTypes.Initialize,
                },
                new PropertyMetadata()
                {
                    Name = nameof(GcdSec),
                    DisplayName = "Global Cooldown (sec)",
                    Description = "Global cooldown for this class/spec.",
                    Type = typeof(FormulaJson),
                    Required = true,
                },
                new PropertyMetadata()
                {
                    Name = nameof(MinGcdSec),
                    DisplayName = "Minimum GCD (sec)",
                    Description = "Minimum global cooldown, if not specified defaults to 1 second.",
                    Type = typeof(double),
                },
                new PropertyMetadata()
                {
                    Name = nameof(PowerType),
                    DisplayName = "Power Type",
                    Description = "Main type of power used by this class/spec (e.g. rage, mana, etc.).",
                    Type = typeof(PowerTypes),
                    Required = true,
                    NullValue = "None",
                    RenderDefault = true,
                },
                new PropertyMetadata()
                {
                    Name = nameof(PowerMin),
                    DisplayName = "Min Power",
                    Description = "Minimum amount of power. This is a fixed quantity, evaluated once before the simulation starts.",
                    Type = typeof(FormulaJson),
                    FormulaEvaluation = FormulaEvaluationTypes.Initialize,
                },
                new PropertyMetadata()
                {
                    Name = nameof(PowerMax),
                    DisplayName = "Max Power",
                    Description = "Maximum amount of power. This can change dynamically during a simulation, and can be modified by the MaxPower stat.",
                    Type = typeof(FormulaJson),
                    FormulaEvaluation = FormulaEvaluationTypes.Initialize,
                },
                new PropertyMetadata()
                {
                    Name = nameof(PowerStart),
                    DisplayName = "Starting Power",
                    Description = "Amount of power that the player has at the start of each simulation.",
                    Type = typeof(FormulaJson),
                    FormulaEvaluation = FormulaEvaluationTypes.Initialize,
                },
                new PropertyMetadata()
                {
                    Name = nameof(PowerRegenPerSec),
                    DisplayName = "Power Regen/Sec",
                    Description = "Amount of power regenerated every second.",
                    Type = typeof(FormulaJson),
                    FormulaEvaluation = FormulaEvaluationTypes.Initialize,
                },
                new PropertyMetadata()
                {
                    Name = nameof(AlternatePowerType),
                    DisplayName = "Alternate Power Type",
                    Description = "Alternate type of power used by this class/spec (e.g. chi, combo points, etc.).",
                    Type = typeof(PowerTypes),
                    RenderDefault = true,
                },
                new PropertyMetadata()
                {
                    Name = nameof(AlternatePowerMin),
                    DisplayName = "Alternate Min Power",
                    Description = "Minimum amount of alternate power. This is a fixed quantity, evaluated once before the simulation starts.",
                    Type = typeof(FormulaJson),
                    FormulaEvaluation = FormulaEvaluationTypes.Initialize,
                },
                new PropertyMetadata()
                {
                    Name = nameof(AlternatePowerMax),
                    DisplayName = "Alternate Max Power",
                    Description = "Maximum amount of alternate power. This can change dynamically during a simulation, and can be modified by the MaxAlternatePower stat.",
                    Type = typeof(FormulaJson),
                    FormulaEvaluation = FormulaEvaluationTypes.Initialize,
                },
                new PropertyMetadata()
                {
                    Name = nameof(AlternatePowerStart),
                    DisplayName = "Starting Alternate Power",
                    Description = "Amount of alternate power that the player has at the start of each simulation.",
                    Type = typeof(FormulaJson),
                    FormulaEvaluation = FormulaEvaluationTypes.Initialize,
                },
                new PropertyMetadata()
                {
                    Name = nameof(AlternatePowerRegenPerSec),
                    DisplayName = "Alternate Power Regen/Sec",
                    Description = "Amount of alternate power regenerated every second.",
                    Type = typeof(FormulaJson),
                    FormulaEvaluation = FormulaEvaluationTypes.Initialize,
                },
                new PropertyMetadata()
                {
                    Name = nameof(ExpectedMaxHealthCalc),
                    DisplayName = "Expected Max Health",
                    Description = "Expected Max Health is a quantity used by the game for tanks in some formulas.",
                    Type = typeof(FormulaJson),
                },
            }
        };

        #endregion
    }
}
