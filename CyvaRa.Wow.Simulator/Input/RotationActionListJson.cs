/*
 * Describes one action list of a rotation: plain data fields plus a static metadata table that the
 * shared validator and the editor read. ValidateAll first yields the metadata-driven result from
 * InputJsonUtility.ValidateObject, stops there during creation, and otherwise adds cross-field
 * rules that the table cannot express. The DependsOnProperty entries tie Name, IsPreFight,
 * StartTimeSec and StartCondition to particular Type values, so which fields apply depends on
 * Type. ToString builds a short label from Type, with the pre-fight flag or the name appended.
 */
using System.Collections.Generic;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
    public class RotationActionListJson : IValidatedEntity
    {
        /// <summary>
        /// Decides which other fields the metadata enables and which cross-field rules ValidateAll
        /// applies.
        /// </summary>
        public RotationActionListTypes Type;
        public string Name; // On-Demand only
        public string Title;
        public string Description;
        public bool IsPreFight;
        /// <summary>
        /// StartTimeSec and StartCondition exclude each other; ValidateAll reports a message when
        /// both are non-null, outside creation.
        /// </summary>
        public FormulaJson StartTimeSec;
        public FormulaJson StartCondition;
        public List<RotationActionJson> Actions;

        /// <summary>
        /// Actions starts as an empty list so callers such as RotationJson.SetDefaults can Add to a
        /// new list without a null check.
        /// </summary>
        public RotationActionListJson()
        {
            Actions = new List<RotationActionJson>();
        }

        /// <summary>
        /// Each Name entry uses nameof, so renaming a field keeps the metadata pointing at it.
        /// </summary>
        public static readonly ObjectMetadata Metadata = new ObjectMetadata
        {
            Title = "Action List",
            Description = "Rotations are comprised of action lists, which can be executed and combined in various ways.",
            Type = typeof(RotationActionListJson),
            Properties = new List<PropertyMetadata>
            {
                new PropertyMetadata
                {
                    Name = nameof(Type),
                    DisplayName = "Type",
                    Description = "Every 'Auto' action list is executed simultaneously when the fight starts. 'On Demand' action lists must be called by another action list. Generally a rotation will have one main 'Auto' action list, and maybe another 'Auto' action list that is flagged as pre-fight.",
                    Type = typeof(RotationActionListTypes),
                    Required = true,
                    RenderDefault = true
                },
                new PropertyMetadata
                {
                    Name = nameof(Name),
                    DisplayName = "Code Name",
                    Description = "The name used to refer to this on-demand action list from List actions in other action lists. Must be CamelCase, no special characters, start with a capital letter.",
                    Type = typeof(string),
                    IsIdentifier = true,
                    DependsOnProperty = nameof(Type),
                    DependsOnValues = new object[]{ RotationActionListTypes.OnDemand }
                },
                new PropertyMetadata
                {
                    Name = nameof(Title),
                    DisplayName = "Display Name",
                    Description = "A friendly display name for this action list, used on the UI in various places.",
                    Type = typeof(string)
                },
                new PropertyMetadata
                {
                    Name = nameof(Description),
                    DisplayName = "Description",
                    Description = "Describe this action list.",
                    Type = typeof(string),
                    MaxLength = 1000,
                    IsWideEditor = true,
                    EditorHeight = "short"
                },
                new PropertyMetadata
                {
                    Name = nameof(IsPreFight),
                    DisplayName = "Pre-Fight?",
                    Description = "Set to true for action lists where every action will complete before the fight starts. A start time is still required for pre-fight action lists. This flag helps improve statistics and reporting.",
                    Type = typeof(bool),
                    DependsOnProperty = nameof(Type),
                    DependsOnValues = new object[]{ RotationActionListTypes.Auto, RotationActionListTypes.OnDemand }
                },
                new PropertyMetadata
                {
                    Name = nameof(StartTimeSec),
                    DisplayName = "Start Time (sec)",
                    Description = "Start time for this action list. Can be used to start an action list before the fight, or delay its start.",
                    Type = typeof(FormulaJson),
                    DependsOnProperty = nameof(Type),
                    DependsOnValues = new object[]{ RotationActionListTypes.Auto }
                },
                new PropertyMetadata
                {
                    Name = nameof(StartCondition),
                    DisplayName = "Start Condition",
                    Description = "If specified, this action list will start when this condition is met. The condition is checked after each time any already-running action list is checked.",
                    Type = typeof(FormulaJson),
                    IsSingleLineFormula = true,
                    DependsOnProperty = nameof(Type),
                    DependsOnValues = new object[]{ RotationActionListTypes.Auto }
                },
                new PropertyMetadata
                {
                    Name = nameof(Actions),
                    DisplayName = "Actions",
                    Description = "The list of actions. In general, each check of the action list will start from the top and work down until an action is found that can be executed.",
                    Type = typeof(RotationActionJson),
                    IsActionList = true,
                    ListItemTitle = "Action",
                    CanDisable = true,
                    NoListExpander = true
                }
            }
        };

        /// <summary>
        /// This is an iterator, so no check runs until the caller enumerates it. Every message is
        /// yielded in turn rather than stopping at the first.
        /// </summary>
        public IEnumerable<string> ValidateAll(bool create)
        {
            yield return InputJsonUtility.ValidateObject(Metadata, this, create);
            // When creating, only the metadata check runs, so an On Demand list with no Name
            // passes at this stage and is caught on a later, non-create validation.
            if (create) yield break;
            // An empty Name counts as missing here, the same as null.
            if (Type == RotationActionListTypes.OnDemand && string.IsNullOrEmpty(Name))
            {
                yield return Metadata.Title + " Code Name is required if Type is On Demand.";
            }
            // An empty formula object still counts as set, because only null is tested.
            if (StartTimeSec != null && StartCondition != null)
            {
                yield return Metadata.Title + " Start Condition and Start Time cannot both be set. Use one or the other.";
            }
        }

        public override string ToString()
        {
            // Example: an Auto list with IsPreFight true yields the Auto display text followed by
            // ", Pre-Fight". An On Demand list named Aoe yields its display text followed by ",
            // Aoe".
            var name = Type.ToDisplayText();
            // IsPreFight is only shown for Auto lists, even though the metadata also allows it on
            // On Demand lists.
            if (Type == RotationActionListTypes.Auto && IsPreFight)
            {
                name += ", Pre-Fight";
            }
            else if (Type == RotationActionListTypes.OnDemand)
            {
                name += ", " + Name;
            }
            return name;
        }
    }
}
