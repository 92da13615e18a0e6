/*
 * Rewrites raw spell tooltip text into HTML that holds placeholder tokens for values known only
 * later, such as player level, weapon speed, scaled amounts and per-spec choices. PreParseTooltip
 * drives the pipeline. It may swap in another spell's description and reads that spell's
 * description variables. It turns `$?` condition blocks into numbered entries of
 * PreParsedTooltip.Conditions, expands `$<name>` variables, resolves `$` tokens against spell
 * effects, and converts line breaks and color codes to HTML. Condition ids are shared across the
 * tooltip, the variables and the proc-rate line through the returned object. Placeholders are a
 * backtick, a payload and a caret, and ParseToken(string) decodes one back into a PreParseToken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CyvaRa.Wow.Raw;

namespace CyvaRa.Wow
{
    public class TooltipPreParser
    {
        /// <summary>
        /// Input to PreParseTooltip. Trigger "0" produces a "Use:" line with cooldown, and any
        /// other non-null Trigger produces an "Equip:" line with proc rate. IsAzerite takes
        /// precedence over both and only appends the proc rate.
        /// </summary>
        public class TooltipPreParserInfo
        {
            public string Trigger;
            public string Description;
            /// <summary>
            /// Copied into every player-scaled placeholder as its maximum level.
            /// </summary>
            public int MaxScaleLevel;

            public RawSpell Spell;
            /// <summary>
            /// Read only by `$k` tokens, whose 1-based effect index picks from Amounts or
            /// Coefficients.
            /// </summary>
            public RawEnchant Enchant;

            /// <summary>
            /// Makes scaled `$s`-family values become item-scaled placeholders instead of
            /// player-scaled ones or plain numbers.
            /// </summary>
            public bool IsItem;
            public bool IsAzerite;
        }

        public class PreParsedTooltip
        {
            /// <summary>
            /// Set by ParseConditions for any `$?` condition and by ParseToken when it emits a
            /// level, weapon-speed or scaled placeholder.
            /// </summary>
            public bool IsDynamic;
            public string Tooltip;
            /// <summary>
            /// Maps a condition id, as carried in a `c_` placeholder, to its branch texts keyed by
            /// SubSpecs value; key 0 holds the branch with no spec test and a negative key holds a
            /// negated spec test. Example: `$?s137008[Blood][Other]` yields {(int)DeathKnightBlood:
            /// "Blood", 0: "Other"}.
            /// </summary>
            public Dictionary<int, Dictionary<int, string>> Conditions;
        }

        /// <summary>
        /// Decoded form of one placeholder; only the fields matching Type are filled and the rest
        /// stay zero or false.
        /// </summary>
        public struct PreParseToken
        {
            public PreParseTokenTypes Type { get; }
            public int ConditionId { get; }
            public int ScaleType { get; }
            public int MaxLevel { get; }
            public bool IsRating { get; }
            /// <summary>
            /// Set from the "e" marker, which the item-scaled path writes for primary-stat scaling.
            /// </summary>
            public bool IsEffect { get; }
            public double Value { get; }

            public PreParseToken(PreParseTokenTypes type, int condId, int scaleType, int maxLevel, bool isRating, bool isEffect, double val)
            {
                Type = type;
                ConditionId = condId;
                ScaleType = scaleType;
                MaxLevel = maxLevel;
                IsRating = isRating;
                IsEffect = isEffect;
                Value = val;
            }
        }

        /// <summary>
        /// ParseToken does not produce None.
        /// </summary>
        public enum PreParseTokenTypes
        {
            None,
            Condition,
            PlayerLevel,
            WeaponSpeed,
            PlayerScaled,
            ItemScaled
        }

        /// <summary>
        /// PreParseTooltip replaces both delimiter characters in the source text and its variables
        /// before any placeholder is written, so leftover backticks and carets from that text
        /// cannot be mistaken for placeholder bounds.
        /// </summary>
        static string ToToken(string token)
        {
            return "`" + token + "^";
        }

        static string ConditionToken(int id)
        {
            return ToToken($"c_{id}");
        }

        static string PlayerLevelToken()
        {
            return ToToken($"l");
        }

        static string WeaponSpeedToken()
        {
            return ToToken($"ws");
        }

        static string PlayerScaledToken(int type, int maxLevel, double val)
        {
            // The sign of the scale type is dropped, so -3 and 3 both encode as 3. Example: (-3,
            // 120, 12.5) gives `p_3_120_12.5^. Invariant culture keeps the decimal separator a
            // period, and no field contains an underscore, so ParseToken can split on underscores.
            return ToToken($"p_{Math.Abs(type)}_{maxLevel}_{val.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        }

        static string ItemScaledToken(bool isRating, bool isEffect, double val)
        {
            // Effect takes precedence over rating, and neither flag gives "s". Example: (true,
            // false, 40) gives `i_r_40^.
            string ie = isEffect ? "e" : isRating ? "r" : "s";
            return ToToken($"i_{ie}_{val.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        }

        /// <summary>
        /// Reverses the token builders: strips the delimiters, splits the payload on underscores
        /// and picks the type from the first part. Example: `c_4^ becomes a Condition token with
        /// ConditionId 4. An unknown prefix throws NotImplementedException, and a malformed number
        /// throws from int.Parse or double.Parse.
        /// </summary>
        public static PreParseToken ParseToken(string token)
        {
            string[] split = token.TrimStart('`').TrimEnd('^').Split('_');

            switch (split[0])
            {
                case "c":
                    return new PreParseToken(PreParseTokenTypes.Condition, int.Parse(split[1]), 0, 0, false, false, 0);
                case "l":
                    return new PreParseToken(PreParseTokenTypes.PlayerLevel, 0, 0, 0, false, false, 0);
                case "ws":
                    return new PreParseToken(PreParseTokenTypes.WeaponSpeed, 0, 0, 0, false, false, 0);
                case "p":
                    return new PreParseToken(PreParseTokenTypes.PlayerScaled, 0, int.Parse(split[1]), int.Parse(split[2]), false, false, double.Parse(split[3], System.Globalization.CultureInfo.InvariantCulture));
                case "i":
                    return new PreParseToken(PreParseTokenTypes.ItemScaled, 0, 0, 0, split[1] == "r", split[1] == "e", double.Parse(split[2], System.Globalization.CultureInfo.InvariantCulture));
            }

            throw new NotImplementedException();
        }

        static readonly Regex _spellDescReg = new Regex(@"\$@spelldesc(\d+)", RegexOptions.ECMAScript);
        /// <summary>
        /// Captures the name inside `$&lt;name&gt;`, which SubstituteVariables looks up in the
        /// description variables.
        /// </summary>
        static readonly Regex _varReg = new Regex(@"\$<([^>]+)>", RegexOptions.ECMAScript);

        /// <summary>
        /// Maps the spell ids that `$?` conditions test to the specs they stand for: one id per
        /// class covering all of its specs, and one id per spec. Ids missing from this map
        /// contribute no specs.
        /// </summary>
        static readonly Dictionary<int, HashSet<SubSpecs>> _conditionSpellToSpecs = new Dictionary<int, HashSet<SubSpecs>>
        {
            [137005] = new HashSet<SubSpecs>(Classes.DeathKnight.ToSubSpecs()),
            [212611] = new HashSet<SubSpecs>(Classes.DemonHunter.ToSubSpecs()),
            [137009] = new HashSet<SubSpecs>(Classes.Druid.ToSubSpecs()),
            [137014] = new HashSet<SubSpecs>(Classes.Hunter.ToSubSpecs()),
            [137018] = new HashSet<SubSpecs>(Classes.Mage.ToSubSpecs()),
            [137022] = new HashSet<SubSpecs>(Classes.Monk.ToSubSpecs()),
            [137026] = new HashSet<SubSpecs>(Classes.Paladin.ToSubSpecs()),
            [137030] = new HashSet<SubSpecs>(Classes.Priest.ToSubSpecs()),
            [137034] = new HashSet<SubSpecs>(Classes.Rogue.ToSubSpecs()),
            [137038] = new HashSet<SubSpecs>(Classes.Shaman.ToSubSpecs()),
            [137042] = new HashSet<SubSpecs>(Classes.Warlock.ToSubSpecs()),
            [137047] = new HashSet<SubSpecs>(Classes.Warrior.ToSubSpecs()),

            [137008] = new HashSet<SubSpecs> { SubSpecs.DeathKnightBlood },
            [137006] = new HashSet<SubSpecs> { SubSpecs.DeathKnightFrost },
            [137007] = new HashSet<SubSpecs> { SubSpecs.DeathKnightUnholy },
            [212612] = new HashSet<SubSpecs> { SubSpecs.DemonHunterHavoc },
            [212613] = new HashSet<SubSpecs> { SubSpecs.DemonHunterVengeance },
            [137013] = new HashSet<SubSpecs> { SubSpecs.DruidBalance },
            [137011] = new HashSet<SubSpecs> { SubSpecs.DruidFeral },
            [137010] = new HashSet<SubSpecs> { SubSpecs.DruidGuardian },
            [137012] = new HashSet<SubSpecs> { SubSpecs.DruidRestoration },
            [137015] = new HashSet<SubSpecs> { SubSpecs.HunterBeastMastery },
            [137016] = new HashSet<SubSpecs> { SubSpecs.HunterMarksmanship },
            [137017] = new HashSet<SubSpecs> { SubSpecs.HunterSurvival },
            [137021] = new HashSet<SubSpecs> { SubSpecs.MageArcane },
            [137019] = new HashSet<SubSpecs> { SubSpecs.MageFire },
            [137020] = new HashSet<SubSpecs> { SubSpecs.MageFrost },
            [137023] = new HashSet<SubSpecs> { SubSpecs.MonkBrewmaster },
            [137024] = new HashSet<SubSpecs> { SubSpecs.MonkMistweaver },
            [137025] = new HashSet<SubSpecs> { SubSpecs.MonkWindwalker },
            [137029] = new HashSet<SubSpecs> { SubSpecs.PaladinHoly },
            [137028] = new HashSet<SubSpecs> { SubSpecs.PaladinProtection },
            [137027] = new HashSet<SubSpecs> { SubSpecs.PaladinRetribution },
            [137032] = new HashSet<SubSpecs> { SubSpecs.PriestDiscipline },
            [137031] = new HashSet<SubSpecs> { SubSpecs.PriestHoly },
            [137033] = new HashSet<SubSpecs> { SubSpecs.PriestShadow },
            [137037] = new HashSet<SubSpecs> { SubSpecs.RogueAssassination },
            [137036] = new HashSet<SubSpecs> { SubSpecs.RogueOutlaw },
            [137035] = new HashSet<SubSpecs> { SubSpecs.RogueSubtlety },
            [137040] = new HashSet<SubSpecs> { SubSpecs.ShamanElemental },
            [137041] = new HashSet<SubSpecs> { SubSpecs.ShamanEnhancement },
            [137039] = new HashSet<SubSpecs> { SubSpecs.ShamanRestoration },
            [137043] = new HashSet<SubSpecs> { SubSpecs.WarlockAffliction },
            [137044] = new HashSet<SubSpecs> { SubSpecs.WarlockDemonology },
            [137046] = new HashSet<SubSpecs> { SubSpecs.WarlockDestruction },
            [137049] = new HashSet<SubSpecs> { SubSpecs.WarriorArms },
            [137050] = new HashSet<SubSpecs> { SubSpecs.WarriorFury },
            [137048] = new HashSet<SubSpecs> { SubSpecs.WarriorProtection }
        };

        /// <summary>
        /// Captures the eight color characters and the text up to the next pipe, so colored text
        /// that itself contains a pipe is not converted.
        /// </summary>
        static readonly Regex _colorReg = new Regex(@"\|(?:c|C)([a-zA-Z0-9]{8})([^\|]+)\|(?:r|R)", RegexOptions.ECMAScript);
        /// <summary>
        /// Splits a token into optional leading digits (a spell id), letters (the value type) and
        /// optional trailing digits (an effect index). For example, 123s2 gives spell 123, type s
        /// and effect 2.
        /// </summary>
        static readonly Regex _spellTokenReg = new Regex(@"(\d*)([a-zA-Z]+)(\d*)", RegexOptions.ECMAScript);
        /// <summary>
        /// Matches the divisor form /10;s1, which gives divisor 10, type s and effect 1; ParseToken
        /// multiplies the value by the reciprocal of the divisor.
        /// </summary>
        static readonly Regex _wackSpellTokenReg = new Regex(@"/(\d+);([a-zA-Z]+)(\d*)", RegexOptions.ECMAScript);
        /// <summary>
        /// Matches word choices such as lhis:her; where group 2 is the first choice and group 3 the
        /// second.
        /// </summary>
        static readonly Regex _wordTokenReg = new Regex(@"(l|L|g)([a-zA-Z\s]+):([a-zA-Z\s]+);", RegexOptions.ECMAScript);

        /// <summary>
        /// Conditions are pulled out before variables are expanded, and the expansion then runs
        /// over the tooltip and every branch, so a `$&lt;name&gt;` inside a branch is still filled
        /// in. Variable values get their own conditions parsed first, so a condition that arrives
        /// through a variable is already a placeholder when it is substituted.
        /// </summary>
        public static PreParsedTooltip PreParseTooltip(TooltipPreParserInfo info, Func<int, RawSpell> getRawSpell)
        {
            // Saved before a possible `$@spelldesc` swap, so the Use/Equip line reads cooldown and
            // proc rate from the spell passed in.
            RawSpell baseSpell = info.Spell;

            var ret = new PreParsedTooltip();
            ret.Tooltip = info.Description;

            // A `$@spelldesc` reference replaces the whole description, not just the matched text,
            // and the referenced spell then supplies the variables and token values. An id that
            // getRawSpell cannot resolve throws ChillFormatException.
            var xMatch = _spellDescReg.Match(info.Description);
            if (xMatch.Success)
            {
                int descId = int.Parse(xMatch.Groups[1].Value);
                RawSpell descSpell = getRawSpell(descId);

                if (descSpell != null)
                {
                    info.Spell = descSpell;
                    ret.Tooltip = descSpell.Description;
                }
                else
                {
                    throw new ChillFormatException($"{descId}: unknown spell ID in tooltip.");
                }
            }

            // Backticks and carets are reserved as placeholder delimiters, so the source text
            // loses them before any placeholder is written.
            ret.Tooltip = ret.Tooltip.Replace('`', '\'').Replace('^', ' ');

            Dictionary<string, string> variables = null;
            // DescVars holds one `$name=value` per CRLF-separated line. The name is stored without
            // its leading `$`, so it matches what _varReg captures from `$<name>`.
            if (!string.IsNullOrEmpty(info.Spell.DescVars))
            {
                variables = new Dictionary<string, string>();
                var items = info.Spell.DescVars.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var item in items)
                {
                    var split = item.Split('=');
                    variables[split[0].Trim().TrimStart('$')] = split[1].Trim().Replace('`', '\'').Replace('^', ' ');
                }
            }

            // Each ParseConditions call numbers from the highest existing id plus one, so the
            // tooltip and each variable value get distinct ids in one shared map.
            ret.Tooltip = ParseConditions(ret.Tooltip, ret);
            // ToList takes a snapshot of the pairs, so values can be written back while looping.
            foreach (var kv in variables.If().ToList())
            {
                variables[kv.Key] = ParseConditions(kv.Value, ret);
            }

            // Skipped when the spell has no description variables.
            if (variables != null)
            {
                ret.Tooltip = SubstituteVariables(ret.Tooltip, variables);
                // Branch texts are expanded in place, again over a snapshot of each branch map.
                foreach (var kv in ret.Conditions.If())
                {
                    foreach (var kv2 in kv.Value.ToList())
                    {
                        kv.Value[kv2.Key] = SubstituteVariables(kv2.Value, variables);
                    }
                }
            }

            // Branches are resolved with the same info, so a branch can also add placeholders and
            // set IsDynamic.
            ret.Tooltip = ReplaceTokens(ret.Tooltip, ret, info, getRawSpell);
            ret.Tooltip = ReplaceFormatting(ret.Tooltip);
            foreach (var kv in ret.Conditions.If())
            {
                foreach (var kv2 in kv.Value.ToList())
                {
                    kv.Value[kv2.Key] = ReplaceTokens(kv2.Value, ret, info, getRawSpell);
                    kv.Value[kv2.Key] = ReplaceFormatting(kv.Value[kv2.Key]);
                }
            }

            // Azerite traits get only the proc-rate line. A null Trigger on a non-Azerite spell
            // leaves the text without a prefix.
            if (info.IsAzerite)
            {
                ret.Tooltip += GetRppm(ret, baseSpell, true, getRawSpell);
            }
            else if (info.Trigger != null)
            {
                if (info.Trigger == "0")
                {
                    string cooldown = "";

                    if (baseSpell.CooldownMs > 0)
                    {
                        // Example: CooldownMs 90000 gives "90 sec cooldown".
                        cooldown = $"<br/><i>{(baseSpell.CooldownMs / 1000.0):F0} sec cooldown</i>";
                    }

                    ret.Tooltip = "Use: " + ret.Tooltip + cooldown;
                }
                else
                {
                    ret.Tooltip = "Equip: " + ret.Tooltip + GetRppm(ret, baseSpell, false, getRawSpell);
                }
            }

            // Undoes the `$@spelldesc` swap, so the caller's info points at its own spell again.
            info.Spell = baseSpell;

            return ret;
        }

        /// <summary>
        /// Builds the proc-rate line, or an empty string when the spell has no positive rate. When
        /// per-spec modifiers exist, the rate becomes a condition placeholder so the consumer can
        /// show each spec's own rate.
        /// </summary>
        private static string GetRppm(PreParsedTooltip ret, RawSpell baseSpell, bool isAzerite, Func<int, RawSpell> getRawSpell)
        {
            // An Azerite spell with no rate of its own borrows the rate of another spell under
            // these conditions. It must have a single dummy aura that triggers that spell, and the
            // triggered spell's single effect must be a proc-trigger aura. Reassigning the
            // parameter leaves the caller's spell unchanged.
            if (baseSpell.Rppm <= 0 && isAzerite && baseSpell.Effects.If().Count() == 1)
            {
                var eff = baseSpell.Effects[0];
                if (eff.Subtype == "A_DUMMY" && eff.TriggersSpellId != 0)
                {
                    var sp = getRawSpell(eff.TriggersSpellId);
                    if (sp != null && sp.Effects?.Length == 1 && sp.Effects[0].Subtype == "A_PROC_TRIGGER_SPELL")
                    {
                        baseSpell = sp;
                    }
                }
            }

            string rppm = "";
            if (baseSpell.Rppm > 0)
            {
                // Example: 1.5 becomes "1.50".
                rppm = $"{baseSpell.Rppm:F2}";

                if (!string.IsNullOrEmpty(baseSpell.RppmSpecModifiers))
                {
                    // Takes the next id after every id ParseConditions used, so the rate condition
                    // cannot overwrite one of them.
                    int id = ret.Conditions == null ? 1 : ret.Conditions.Keys.Max() + 1;
                    if (ret.Conditions == null)
                        ret.Conditions = new Dictionary<int, Dictionary<int, string>>();

                    var newCond = ret.Conditions[id] = new Dictionary<int, string>();
                    newCond[0] = rppm;

                    // Modifiers are comma-separated SubSpecs:fraction pairs. Example: Rppm 2 with
                    // "WarriorArms:0.5" stores "2.00" under key 0 and "3.00" under
                    // (int)WarriorArms. A spec listed twice makes ToDictionary throw.
                    var mods = baseSpell.RppmSpecModifiers.Split(',').Select(x => x.Trim().Split(':')).ToDictionary(x => TrEnum.Parse<SubSpecs>(x[0]), x => double.Parse(x[1], System.Globalization.CultureInfo.InvariantCulture));
                    foreach (var kv in mods)
                    {
                        newCond[(int)kv.Key] = $"{baseSpell.Rppm * (1 + kv.Value):F2}";
                    }

                    rppm = ConditionToken(id);
                }

                // Example result for a haste-scaling rate: <br/><i>1.50 * (1 + haste) rppm</i>.
                string haste = baseSpell.RppmScalesWithHaste ? " * (1 + haste)" : "";
                string crit = baseSpell.RppmScalesWithCrit ? " * (1 + crit)" : "";

                rppm = "<br/><i>" + rppm + $"{haste}{crit} rppm</i>";
            }

            return rppm;
        }

        /// <summary>
        /// Expands `$&lt;name&gt;` repeatedly, so a value that refers to another variable is
        /// expanded on a later pass. Example: with a = "$&lt;b&gt;+1" and b = "2", pass one turns
        /// $&lt;a&gt; into $&lt;b&gt;+1 and pass two gives 2+1. Pass three replaces nothing and
        /// ends the loop. The cap of ten passes per variable bounds self-referring values.
        /// </summary>
        private static string SubstituteVariables(string text, Dictionary<string, string> variables)
        {
            if (!(variables?.Count > 0))
                return text;

            int replaced = 1; // kludge to prevent inf loops (other conditions fail when no sub is done)
            for (int z = 0; replaced > 0 && z < variables.Count * 10; z++)
            {
                replaced = 0;
                text = _varReg.Replace(text, m =>
                {
                    var varName = m.Groups[1].Value;
                    if (variables.TryGetValue(varName, out var val))
                    {
                        replaced++;
                        return val;
                    }

                    // An unknown name is written back without its `$`, so it no longer matches and
                    // is not counted as a replacement.
                    return $"<{varName}>";
                });
            }

            return text;
        }

        /// <summary>
        /// Copies the text through a character state machine and replaces each `$?` chain with a
        /// `c_` placeholder. A chain is one or more `?cond[text]` parts, optionally followed by
        /// bare `[text]` fallbacks. A condition is a `|`-separated list of spell references whose
        /// first character is dropped before the id is parsed; `!` negates it and parentheses are
        /// ignored. Example: `$?!s137008[Not blood]` records "Not blood" under
        /// -(int)DeathKnightBlood.
        /// </summary>
        private static string ParseConditions(string text, PreParsedTooltip ret)
        {
            int conditionId = 1;
            if (ret.Conditions != null)
            {
                conditionId = ret.Conditions.Keys.Max() + 1;
            }

            Dictionary<int, string> condition = null;
            HashSet<SubSpecs> subSpecs = null;

            StringBuilder newTooltip = new StringBuilder();
            StringBuilder conditionSpell = new StringBuilder();
            StringBuilder conditionText = new StringBuilder();

            bool hadTopOneIf = false;
            bool hadConditionTrue = false;
            bool hadConditionFalse = false;

            List<string> elseArr = new List<string>(); // Recount (118199) battleground explanation

            // foundConditionStart is set from `$?` until the chain's last `]`. Inside a chain,
            // foundIfCondition covers the text between `?` and `[`, and foundIfTrue the text
            // inside brackets.
            bool foundConditionStart = false;
            bool foundIfCondition = false;
            bool foundIfTrue = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];

                if (foundConditionStart)
                {
                    if (!foundIfCondition && !foundIfTrue)
                    {
                        if (c == '?')
                        {
                            foundIfCondition = true;
                            // Negation resets per condition, so `!` affects only the condition it
                            // appears in, but anywhere inside it: every spec of that condition
                            // gets a negative key.
                            hadConditionFalse = false;
                            conditionSpell.Clear();
                        }
                        else if (c == '[')
                        {
                            foundIfTrue = true;
                            hadTopOneIf = i > 0 && text[i - 1] == ']';
                            conditionText.Clear();
                        }
                    }
                    else if (foundIfCondition)
                    {
                        if (c == '!')
                        {
                            hadConditionFalse = true;
                        }
                        else if (c == '[')
                        {
                            subSpecs = new HashSet<SubSpecs>();

                            // Ids that do not parse or are missing from the map add nothing. A
                            // condition whose set stays empty records its branch text under no
                            // key.
                            foreach (var xe in conditionSpell.ToString().Split('|').Select(x => x.Substring(1)))
                            {
                                ret.IsDynamic = true; // spell info contains ccx spell
                                if (int.TryParse(xe, out var spellId) && _conditionSpellToSpecs.TryGetValue(spellId, out var tempSubSpecs))
                                {
                                    subSpecs.AddRange(tempSubSpecs);
                                }
                            }

                            foundIfCondition = false;
                            foundIfTrue = true;
                            hadTopOneIf = i > 0 && text[i - 1] == ']';
                            conditionText.Clear();
                        }
                        else if (c != '(' && c != ')')
                        {
                            conditionSpell.Append(c);
                        }
                    }
                    else if (foundIfTrue)
                    {
                        // The first `]` ends the branch, so branch text cannot itself contain a
                        // `]`.
                        if (c == ']')
                        {
                            // A bracket reached without a preceding condition is the fallback and
                            // goes under key 0. A later branch for the same key overwrites an
                            // earlier one.
                            if (subSpecs == null)
                            {
                                condition[0] = conditionText.ToString();
                            }
                            else
                            {
                                foreach (var obj in subSpecs)
                                {
                                    int spec = (int)obj;
                                    if (hadConditionFalse)
                                        spec = -spec;

                                    condition[spec] = conditionText.ToString();
                                }
                            }

                            if (hadConditionTrue || (hadTopOneIf && elseArr.Count == 0))
                            {
                                if (conditionText.Length > 0)
                                {
                                    elseArr.Add(conditionText.ToString());
                                }
                            }

                            foundIfTrue = false;
                            subSpecs = null;

                            // The chain continues while the next character opens another condition
                            // or fallback. Only when it ends is the placeholder written and the
                            // collected branches stored.
                            if (i == text.Length - 1 || (text[i + 1] != '?' && text[i + 1] != '['))
                            {
                                newTooltip.Append(ConditionToken(conditionId));

                                if (ret.Conditions == null)
                                    ret.Conditions = new Dictionary<int, Dictionary<int, string>>();

                                ret.Conditions[conditionId] = condition;

                                conditionId++;
                                condition = null;
                                foundConditionStart = false;
                            }
                        }
                        else
                        {
                            conditionText.Append(c);
                        }
                    }
                }
                else if (c == '$' && i < text.Length - 1 && text[i + 1] == '?')
                {
                    // The `$` is dropped, and the following `?` is then read as the start of the
                    // first condition.
                    foundConditionStart = true;
                    condition = new Dictionary<int, string>();
                    subSpecs = null;
                }
                else
                {
                    newTooltip.Append(c);
                }
            }

            return newTooltip.ToString();
        }

        /// <summary>
        /// Trims the text, turns CRLF and LF breaks into &lt;br/&gt;, and converts color escapes
        /// into HTML spans.
        /// </summary>
        private static string ReplaceFormatting(string desc)
        {
            desc = desc.Trim();
            desc = desc.Replace("\r\n", "\n");
            desc = desc.Replace("\n", "<br/>");

            // |cAARRGGBBSome text|r -> <span style="color:#RRGGBB">Some text</span>
            desc = _colorReg.Replace(desc, m =>
            {
                return "<span style=\"color:#" + m.Groups[1].Value.Substring(2) + "\">" + m.Groups[2].Value + "</span>";
            });

            return desc;
        }

        /// <summary>
        /// Scans for `$` tokens and replaces each with ParseToken's output. A token normally runs
        /// over letters, digits and `@`, and ends at the first other character. Two forms run
        /// longer: `$/` followed by divisor;type, and `$l`, `$L` or `$g` word choices, which may
        /// hold colons and spaces and end at `;`.
        /// </summary>
        private static string ReplaceTokens(string desc, PreParsedTooltip ret, TooltipPreParserInfo info, Func<int, RawSpell> getRawSpell)
        {
            StringBuilder newDesc = new StringBuilder();
            StringBuilder token = new StringBuilder();

            bool foundToken = false;
            // foundCondition marks being inside a `${...}` expression. Tokens there resolve to raw
            // numbers so the expression text stays computable.
            bool foundCondition = false;
            bool foundWord = false;
            bool foundWordColon = false;
            for (int z = 0; z < desc.Length; z++)
            {
                char c = desc[z];

                if (foundToken)
                {
                    // `${` keeps the `$` in the output and switches to expression mode. The `{`
                    // itself is copied by the pass-through step below, because foundToken is now
                    // false.
                    if (c == '{')
                    {
                        newDesc.Append("$");
                        foundToken = false;
                        foundWord = false;
                        foundWordColon = false;
                        foundCondition = true;
                    }
                    else if ((foundWord || foundWordColon) && c == ';')
                    {
                        token.Append(c);
                        if (foundWordColon && !foundWord)
                        {
                            // A word choice ends at its `;`, which is consumed with the token
                            // instead of being copied. Example: `$lhis:her;` becomes "their".
                            newDesc.Append(ParseToken(token.ToString(), foundCondition, ret, info, getRawSpell));
                            foundToken = false;
                            foundWord = false;
                            foundWordColon = false;
                            continue;
                        }
                    }
                    else
                    {
                        if (foundWordColon && (c == ':' || c == ' '))
                        {
                            token.Append(c);
                        }
                        else
                        {
                            // `/` right after `$` begins the divisor form, as in `$/10;s1`. Its
                            // `;` stays in the token, and the token ends at the next character
                            // that is not a letter or digit.
                            if (!foundWord && c == '/' && desc[z - 1] == '$')
                            {
                                foundWord = true;
                                token.Append(c);
                            }
                            else
                            {
                                if (!foundWordColon && (c == 'L' || c == 'l' || c == 'g') && desc[z - 1] == '$')
                                {
                                    foundWordColon = true;
                                    token.Append(c);
                                }
                                else
                                {
                                    // The terminating character is not part of the token. Since
                                    // foundToken is cleared here, the block below copies it, or
                                    // starts a new token if it is `$`.
                                    if (!char.IsLetterOrDigit(c) && c != '@')
                                    {
                                        newDesc.Append(ParseToken(token.ToString(), foundCondition, ret, info, getRawSpell));
                                        foundToken = false;
                                        foundWord = false;
                                        foundWordColon = false;
                                    }
                                    else
                                    {
                                        token.Append(c);
                                    }
                                }
                            }
                        }
                    }
                }

                // Expression mode ends before the pass-through step, so the `}` is still copied.
                if (foundCondition && c == '}')
                {
                    foundCondition = false;
                }

                if (!foundToken)
                {
                    if (c == '$')
                    {
                        foundToken = true;
                        foundWord = false;
                        foundWordColon = false;
                        token.Clear();
                    }
                    else
                    {
                        newDesc.Append(c);
                    }
                }
            }

            // A token that runs to the end of the text is resolved here, outside expression mode.
            if (foundToken && token.Length > 0) // $u
            {
                newDesc.Append(ParseToken(token.ToString(), false, ret, info, getRawSpell));
            }

            return newDesc.ToString();
        }

        /// <summary>
        /// Resolves one token body, without its `$`, to display text, to a raw number inside
        /// expressions, or to a placeholder. Keyword and special tokens are checked first. Anything
        /// else is read as an optional spell id, a value type and an optional effect index, and the
        /// value comes from that spell's effect. An unknown type throws ChillFormatException.
        /// </summary>
        private static string ParseToken(string token, bool inExpression, PreParsedTooltip ret, TooltipPreParserInfo info, Func<int, RawSpell> getRawSpell)
        {
            if (token.StartsWith("@versa"))
                return "0";

            if (token == "PL" || token == "pl")
            {
                ret.IsDynamic = true;
                return PlayerLevelToken();
            }

            // Expression keywords are kept as written, so the surrounding `${...}` text stays
            // intact.
            if (token == ("min") || token == ("max") || token == ("AP") || token == ("RAP") || token == ("SP") || token == ("OAP") || token == ("cond") || token == ("gt") || token == ("lt"))
                return token;

            if (token == "proccooldown")
                return $"{(info.Spell.ProcIcdMs / 1000.0):F0}";

            if (token == "rws" || token == "mws" || token == "ows")
            {
                ret.IsDynamic = true;
                return WeaponSpeedToken();
            }

            if (token == "z")
                return "(hearthstone location)";

            if (token.StartsWith("@spellname"))
            {
                // The id follows the ten characters of "@spellname".
                int spellId = int.Parse(token.Substring(10));
                return getRawSpell(spellId).Name;
            }

            // handle his/her immediately while we have the correct gender in $p
            Match m = _wordTokenReg.Match(token);
            if (m.Success)
            {
                // Only the first choice is used; any pair other than his/her becomes the first
                // word plus "(s)", such as "day(s)" for `$lday:days;`.
                if (m.Groups[2].Value == "his" || m.Groups[2].Value == "her")
                    return "their";

                return m.Groups[2].Value + "(s)";
            }

            double val;
            double mult = 1;
            string type;
            int effectIndex = 1;

            RawSpell token_spell = info.Spell;

            m = _wackSpellTokenReg.Match(token);
            if (m.Success)
            {
                // Example: `/10;s1` with an effect average of 50 yields 5.
                mult = 1 / double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                type = m.Groups[2].Value;

                string effectText = m.Groups[3].Value;
                if (effectText != "")
                    effectIndex = int.Parse(effectText);
            }
            else
            {
                m = _spellTokenReg.Match(token);
                type = m.Groups[2].Value;

                string spellId = m.Groups[1].Value;
                string effectText = m.Groups[3].Value;
                // Two or more trailing digits with no leading digits count as a spell id. So
                // s12345 reads effect 1 of spell 12345, while s2 reads effect 2 of the current
                // spell.
                if (m.Groups[1].Value == "" && m.Groups[3].Value.Length > 1) // ${9993645}.1
                {
                    // this is a spell ID, not an effect index
                    // SimC: the spell data of the next expression
                    // lets just make the ID the spell ID and the index 1
                    if (int.TryParse(effectText, out int effectId))
                    {
                        token_spell = getRawSpell(effectId);
                    }
                }
                else
                {
                    // Leading digits select another spell, as in 123s2.
                    if (int.TryParse(spellId, out int effectId))
                    {
                        token_spell = getRawSpell(effectId);
                    }

                    if (effectText != "")
                        effectIndex = int.Parse(effectText);
                }
            }

            // enchant amounts/coefficients:
            if (type == "k")
            {
                // A non-zero Scaling reads the coefficient and returns a player-scaled
                // placeholder; otherwise the flat amount is used as a number.
                int enchant_scaleType = info.Enchant.Scaling;
                val = enchant_scaleType != 0 ? info.Enchant.Coefficients[effectIndex - 1] : info.Enchant.Amounts[effectIndex - 1];
                if (enchant_scaleType != 0)
                {
                    ret.IsDynamic = true;
                    return PlayerScaledToken(enchant_scaleType, info.MaxScaleLevel, val);
                }
                else
                {
                    if (inExpression)
                        return val.ToString();

                    return $"{Math.Abs(val):F0}";
                }
            }

            RawSpellEffect effect;
            // An index past the last effect falls back to the last effect.
            if (effectIndex <= token_spell.Effects.Length)
            {
                effect = token_spell.Effects[effectIndex - 1];
            }
            else
            {
                effect = token_spell.Effects.LastOrDefault();
            }

            switch (type)
            {
                case "d":
                case "D":
                    if (inExpression)
                        return (token_spell.DurationMs / 1000.0).ToString();

                    // Example: DurationMs 6000 gives "6 sec", or "6" inside an expression.
                    return $"{(token_spell.DurationMs / 1000.0):F0} sec";
                case "t":
                case "T":
                    if (inExpression)
                        return (effect.Amplitude / 1000.0).ToString();

                    // Example: Amplitude 1500 gives "1.5".
                    return $"{(effect.Amplitude / 1000.0):F1}";
                case "a":
                    return $"{effect.RadiusMin:F0}";
                case "A":
                    return $"{effect.RadiusMax:F0}";
                case "u":
                case "U":
                    return $"{token_spell.MaxStack}";
                case "x":
                    return $"{effect.ChainTargets}";
                case "f":
                    return $"{effect.ChainMultiplier}";
                case "n":
                    return $"{token_spell.ProcCharges}";
                case "e":
                    if (inExpression)
                        return effect.EValue.ToString();

                    return effect.EValue.ToString("F0");
                case "sw":
                    return $"({effect.BaseValue}% of weapon damage)"; // ${100*0.30}sw2
                case "procrppm":
                    val = token_spell.Rppm;
                    if (inExpression)
                        return val.ToString();

                    return $"{val:F2}";
                case "proccooldown":
                    return $"{(token_spell.ProcIcdMs / 1000.0):F0}";
                case "maxcast":
                    return $"{token_spell.MaxLevel:F0}";
                case "h":
                    // ProcChance is multiplied by 100, so 0.25 gives "25.0".
                    return $"{(token_spell.ProcChance * 100.0):F1}";
                case "r":
                    return $"{token_spell.MaxRange:F0}";
                case "i":
                case "I":
                    return $"{token_spell.MaxAffectedNum:F0}";
                case "":
                    return $"{effect.BaseValue:F0}";
                case "s": // signed
                case "S":
                case "m":
                case "M":
                case "o":
                    // values should be within 5% of each other, but sometimes there's no variance
                    val = effect.Average;
                    // Falls back through the base value and then the spell-power and attack-power
                    // coefficients times 100, taking the first non-zero.
                    if (val == 0)
                        val = effect.BaseValue;

                    if (val == 0)
                        val = effect.SpCoeff * 100.0;

                    if (val == 0)
                        val = effect.ApCoeff * 100.0;

                    // ${0.40*$mws}s1
                    if (mult != 1)
                        val *= mult;

                    // $o = overtime total, calculate from: interval, averageResult, and duration
                    if (type == "o")
                    {
                        // Multiplies the per-tick value by the tick count: duration 12000 and
                        // amplitude 3000 give four times the value.
                        val *= token_spell.DurationMs / effect.Amplitude;
                    }
                    else if (type == "m")
                    {
                        // Delta is the total spread, so m and M subtract or add half of it. Value
                        // 100 with delta 0.1 gives 95 and 105.
                        if (effect.Delta > 0)
                            val -= val * (effect.Delta / 2);
                    }
                    else if (type == "M")
                    {
                        if (effect.Delta > 0)
                            val += val * (effect.Delta / 2);
                    }

                    // Item effects with a non-zero average are not printed as numbers. They become
                    // item-scaled placeholders that carry the value.
                    if (effect.Average != 0 && info.IsItem)
                    {
                        ret.IsDynamic = true;

                        // Scaling types 7 and 8, ignoring sign, mark rating and primary-stat
                        // scaling. The primary flag is passed as the placeholder's effect flag.
                        bool isRating = Math.Abs(token_spell.ScalingType) == 7;
                        bool isPrimary = Math.Abs(token_spell.ScalingType) == 8;

                        // mimic s1 for primary/rating stats
                        if (info.IsItem && !info.IsAzerite && !isPrimary)
                        {
                            // For non-Azerite items that are not primary-scaled, rating auras
                            // count as rating even without scaling type 7.
                            if (effect.Subtype == "A_MOD_RATING" || effect.Subtype == "A_465")
                                isRating = true;
                        }

                        if (info.IsAzerite)
                        {
                            // Azerite spells count as rating when GearConstants.AzeriteStaticStats
                            // lists them, or when they are one of the rating-aura spells named
                            // here.
                            if (GearConstants.AzeriteStaticStats.ContainsKey(token_spell.Id) || (effect.Subtype == "A_MOD_RATING" && // Mod Rating
                                (token_spell.Id == 280624 || // Reverberating Effusion (Avoidance)
                                token_spell.Id == 280579 || // Reverberating Effusion (Leech)
                                token_spell.Id == 279172 || // Reverberating Effusion (Speed)
                                token_spell.Id == 277653 || // Glimpse of Clarity (Crit)
                                token_spell.Id == 273409 || // Breath of the Dying (Haste)
                                token_spell.Id == 268596 || // Earth Shield Gift (Mastery)
                                token_spell.Id == 273344 || // Chorus of Insignificance (Versatility)
                                token_spell.Id == 280653 || // Featbore's Fortitude (Avoidance)
                                token_spell.Id == 280178 || // Featbore's Cunning (Speed)
                                token_spell.Id == 268599 || // Strength in Numbers (Mastery)
                                token_spell.Id == 278655 || // Devout Spirit (Haste)
                                token_spell.Id == 287604 || // Harm Denial (Avoidance)
                                token_spell.Id == 280580 || // Harm Denial Bonus (Leech)
                                token_spell.Id == 280625 || // Force of Will (Crit)
                                token_spell.Id == 287662 || // Echo of Eonar (Haste)
                                token_spell.Id == 288802))) // Rezan's Fury (Versatility)
                            {
                                isRating = true;
                            }
                        }

                        return ItemScaledToken(isRating, isPrimary, val);
                    }

                    // static amount scaled with level
                    if (!info.IsItem && effect.Average != 0 && token_spell.ScalingType >= -7 && token_spell.ScalingType <= -1)
                    {
                        ret.IsDynamic = true;
                        return PlayerScaledToken(token_spell.ScalingType, info.MaxScaleLevel, val);
                    }

                    // static amount
                    if (inExpression)
                        return val.ToString();

                    // Outside expressions a fixed value shows as its absolute value rounded to a
                    // whole number.
                    return $"{Math.Abs(val):F0}";
            }

            throw new ChillFormatException($"{token_spell.Id}: unknown token: ${token}");
        }
    }
}
