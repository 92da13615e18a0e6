/*
 * Fills in tooltip text for items, azerite spells, enchants and gems in two passes. ParseLine
 * replaces each token between a backtick and a caret with condition text, the player level, a
 * weapon speed or a level- or item-level-scaled number. ReplaceExpressions then evaluates every
 * ${...} formula and writes the formatted result in its place. ParseLine tracks whether a token
 * sits inside ${...}, so numbers bound for a formula keep their sign and fraction while numbers in
 * prose become absolute whole numbers. Formulas are normalized, then evaluated by a shunting-yard
 * pass that applies each operator or function (min, max, gt, lt, cond) as soon as it is popped,
 * keeping only a value stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;

namespace CyvaRa.Wow
{
  public class TooltipPostParser
  {
    /// <summary>
    /// Only these four symbols count as operators; any other entry on ParseExpression's operator
    /// stack is "(" or a function name. Multiplication and division bind tighter than addition and
    /// subtraction.
    /// </summary>
    private static readonly Dictionary<string, int> _operatorPrecedence =
      new Dictionary<string, int>()
      {
        {"*", 6},
        {"/", 6},
        {"+", 5},
        {"-", 5}
      };

    /// <summary>
    /// Matches one character that cannot end an operand (anything but a letter, digit, underscore
    /// or ')'); a '-' after such a character is treated as a unary minus.
    /// </summary>
    private static readonly Regex _notTokenEnder = new Regex(@"[^a-zA-Z0-9_\)]");

    /// <summary>
    /// Matches a division by a negative integer at the very end of a formula, such as "10/-3".
    /// ECMAScript mode limits \d to ASCII 0-9.
    /// </summary>
    private static readonly Regex _negDivide =
      new Regex(@"/-(\d+)$", RegexOptions.ECMAScript);

    /// <summary>
    /// Each non-null tooltip line at index i becomes SpecialEffectDescriptions[i]. A null line
    /// leaves its slot untouched, which is null in a freshly allocated array.
    /// </summary>
    public static void ParseItem(Item item, ItemMetadata meta, SubSpecs subspec,
                                 int playerLevel, IRawDataRepository rawRepo)
    {
      if(meta.TooltipLines == null)
      {
        return;
      }
      if(item.SpecialEffectDescriptions == null)
      {
        // Sized to the tooltip lines so that description indices match line indices one to one.
        item.SpecialEffectDescriptions = new string[meta.TooltipLines.Length];
      }

      for(var i = 0; i < item.SpecialEffectDescriptions.Length; i++)
      {
        if(meta.TooltipLines[i] != null)
        {
          string parsed = ParseLine(meta.TooltipLines[i].Tooltip, meta.TooltipLines[i],
                                    false, subspec, playerLevel, item, rawRepo);
          // Runs after ParseLine because tokens inside ${...} must first become plain numbers
          // before the formula can be evaluated.
          parsed = ReplaceExpressions(parsed, false);
          item.SpecialEffectDescriptions[i] = parsed;
        }
      }
    }

    public static void ParseAzerite(TooltipPreParser.PreParsedTooltip tt, Spell spell,
                                    Item item, SubSpecs subspec, int playerLevel,
                                    IRawDataRepository rawRepo)
    {
      // A tooltip that is not dynamic is copied verbatim, with no token or expression processing.
      if(!tt.IsDynamic)
      {
        spell.Tooltip = tt.Tooltip;
        return;
      }
      string parsed = ParseLine(tt.Tooltip, tt, false, subspec, playerLevel, item, rawRepo);
      parsed = ReplaceExpressions(parsed, false);
      spell.Tooltip = parsed;
    }

    public static void ParseEnchant(Enchant enchant, int playerLevel, IRawDataRepository rawRepo)
    {
      if(enchant.TooltipLines == null)
      {
        return;
      }
      for(var i = 0; i < enchant.TooltipLines.Length; i++)
      {
        if(enchant.TooltipLines[i] != null)
        {
          string parsed = ParseLine(enchant.TooltipLines[i].Tooltip, enchant.TooltipLines[i],
                                    false, SubSpecs.None, playerLevel, null, rawRepo);
          parsed = ReplaceExpressions(parsed, false);
          if(i == 0)
          {
            enchant.EnchantString = parsed;
          }
          else
          {
            enchant.Description = parsed;
          }
        }
      }
    }

    public static void ParseGem(Item gem, int playerLevel, IRawDataRepository rawRepo)
    {
      if(gem.GemTooltip == null)
      {
        return;
      }
      // No spec and no item are passed, so a condition resolves as for SubSpecs.None.
      string parsed = ParseLine(gem.GemTooltip.Tooltip, gem.GemTooltip, false,
                                SubSpecs.None, playerLevel, null, rawRepo);
      parsed = ReplaceExpressions(parsed, false);
      gem.Enchant = parsed;
    }

    /// <summary>
    /// Walks the text as a small state machine. Text between a backtick and a caret is a token and
    /// is replaced; every other character is copied, including "${" and "}", which
    /// ReplaceExpressions consumes later. When fromExpression is true, the whole text counts as
    /// inside a variable and brace tracking is off. A token left open at the end of the text is
    /// dropped.
    /// </summary>
    public static string ParseLine(string text, TooltipPreParser.PreParsedTooltip info, bool fromExpression,
                                   SubSpecs subspec, int playerLevel, Item item, IRawDataRepository rawRepo)
    {
      StringBuilder output = new StringBuilder();
      StringBuilder tokenString = new StringBuilder();
      char c;
      bool inToken = false;
      bool inVariable = fromExpression;
      for(var i = 0; i < text.Length; i++)
      {
        c = text[i];
        if(!fromExpression) //Handle spell variables like ${$s1+1}
        {
          // Only the variable state changes here; the brace and dollar characters still go to the
          // output or token text below.
          if(inVariable && c == '}') //Out of variable
          {
            inVariable = false;
          }
          else if(!inVariable && c == '$' && i < text.Length - 1 && text[i + 1] == '{') //Into variable
          {
            inVariable = true;
          }
        }
        if(inToken)
        {
          if(c == '^') //End of token
          {
            // The token text excludes the backtick and the caret.
            var pt = TooltipPreParser.ParseToken(tokenString.ToString());
            switch(pt.Type)
            {
              case TooltipPreParser.PreParseTokenTypes.Condition:
                //Check for most specific first
                string condval = null;
                // Maps a spec value to text. A positive key matches that spec, a negative key
                // matches any spec other than its absolute value, and 0 matches any spec. With
                // subspec 3 and keys {-3, -5}, key 3 is missing, -3 is skipped because its
                // absolute value is 3, and -5 is chosen.
                var condsForId = info.Conditions[pt.ConditionId];
                if(!condsForId.TryGetValue((int)subspec, out condval))
                {
                  //No exact match for the spec, so see if a negated condition applies
                  foreach(var pair in condsForId)
                  {
                    if(pair.Key < 0 && Math.Abs(pair.Key) != (int)subspec)  //If condition is -1, and not #1
                    {
                      condval = pair.Value;
                      break;
                    }
                  }

                  if(condval == null)
                  {
                    if(!condsForId.TryGetValue(0, out condval)) //Another way to specify for any spec
                    {
                      // First follows dictionary enumeration order; an empty dictionary makes it
                      // throw.
                      condval = condsForId.First().Value; //Get a non-working condition so we don't have holes in the description
                    }
                  }
                }
                // The chosen text may hold its own tokens, so it is parsed recursively. Passing
                // inVariable keeps its numbers unrounded when the condition sits inside ${...}.
                condval = ParseLine(condval, info, inVariable, subspec, playerLevel, item, rawRepo);
                output.Append(condval);
                break;
              case TooltipPreParser.PreParseTokenTypes.PlayerLevel:
                output.Append(playerLevel);
                break;
              case TooltipPreParser.PreParseTokenTypes.WeaponSpeed:
                output.Append(GearConstants.StandardWeaponSpeed(subspec));
                break;
              case TooltipPreParser.PreParseTokenTypes.PlayerScaled:
                {
                  int lvl = playerLevel;
                  if(pt.MaxLevel > 0)
                  {
                    // For example, with player level 120 and MaxLevel 110, scaling uses level 110.
                    lvl = System.Math.Min(lvl, pt.MaxLevel);
                  }
                  // Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
                  double scaled = System.Math.Round(pt.Value * WowConstants.SpellScaling(pt.ScaleType, lvl));
                  // Inside ${...} the signed value is kept for the formula. In prose only the
                  // magnitude is shown, so -37 prints as "37".
                  if(inVariable)
                  {
                    output.Append(scaled);
                  }
                  else
                  {
                    output.Append($"{System.Math.Abs(scaled):F0}");
                  }
                  break;
                }
              case TooltipPreParser.PreParseTokenTypes.ItemScaled:
                {
                  double scaled = pt.Value;
                  // These lookups read item.ItemLevel, so this token type needs a non-null item.
                  // Rating scaling also takes the item's slot.
                  if(pt.IsRating)
                  {
                    scaled = rawRepo.ScaleTrinketRating(item.ItemLevel, scaled, item.Slot);
                  }
                  else if(pt.IsEffect)
                  {
                    scaled = rawRepo.ScaleTrinketEffect(item.ItemLevel, scaled);
                  }
                  else
                  {
                    scaled = rawRepo.ScaleTrinket(item.ItemLevel, scaled);
                  }
                  if(inVariable)
                  {
                    // Invariant culture guarantees a '.' decimal point, which the ParseExpression
                    // tokenizer accepts as part of a number.
                    output.Append(scaled.ToString(CultureInfo.InvariantCulture));
                  }
                  else
                  {
                    output.Append($"{System.Math.Abs(scaled):F0}");
                  }
                  break;
                }
            }
            // tokenString is cleared only when the next backtick opens a token.
            inToken = false;
          }
          else
          {
            tokenString.Append(c);
          }
        }
        else
        {
          if(c == '`') //Beginning of token
          {
            inToken = true;
            tokenString.Clear();
          }
          else
          {
            output.Append(c);
          }
        }
      }
      return output.ToString();
    }

    /// <summary>
    /// "^" is not in the precedence table, so every operator ParseExpression handles is
    /// left-associative.
    /// </summary>
    private static bool IsRightAssociative(string op)
    {
      return op == "^";
    }

    private static string NormalizeFormula(string formula)
    {
      //Remove "sec" mentions; they don't actually do anything
      formula = formula.Replace("sec", "");

      //Turn double minus signs after an operand into a plus, and remove the rest
      formula = Regex.Replace(formula, @"([a-zA-Z0-9_\)]\s*)--", "$1+");
      // "--" right after an operand has already become "+". Any remaining pair negates a negation
      // and is dropped, so "(--3)" becomes "(3)".
      formula = formula.Replace("--", "");

      //Some formulas have -3 in the denominator, but they should actually be /(-3)
      formula = _negDivide.Replace(formula, m => "/(-" + m.Groups[1].Value + ")");

      //Replace possible negative signs from operator with zero
      //Only do this if they couldn't be recognized as numbers
      //Also we need spaces at beginning and end, so we can't parse a formula
      //That starts or ends with an operator
      var sb = new StringBuilder();
      // The leading space also seeds lastC, so a leading minus gets a zero: "-5+2" becomes " 0-5+2
      // ".
      sb.Append(' '); //Beginning space
      var lastC = ' ';
      for(var i = 0; i < formula.Length; i++)
      {
        char c = formula[i];
        // For example, "(-3)" becomes "(0-3)", while "4-3" is untouched because '4' ends an
        // operand.
        if(c == '-' && _notTokenEnder.IsMatch(lastC.ToString()))
        {
          sb.Append('0');
        }
        // Spaces are not recorded, so in "( -3)" the '(' still counts as the previous character.
        if(c != ' ')
        {
          lastC = c;
        }
        sb.Append(c);
      }
      // With a trailing space the last character is never part of a token. ParseExpression
      // therefore always ends a trailing token through its non-alpha branch, whose look-ahead for
      // "(" starts after the token.
      sb.Append(' '); //Ending space

      return sb.ToString();
    }

    /// <summary>
    /// Finds ${...} spans, evaluates each with ParseExpression and writes the result in its place,
    /// handling nested spans innermost first. Text outside spans, including a stray '}', is copied
    /// as is.
    /// </summary>
    private static string ReplaceExpressions(string desc, bool inVariable)
    {
      StringBuilder output = new StringBuilder();
      // A pool of cleared builders that are reused for later expressions.
      Stack<StringBuilder> bs = new Stack<StringBuilder>();
      // Builders of the expressions currently open, innermost on top; while inside an expression,
      // sb is always the top one.
      Stack<StringBuilder> ss = new Stack<StringBuilder>();
      StringBuilder sb = null;
      char c;
      bool inExpression = false;
      for(var i = 0; i < desc.Length; i++)
      {
        c = desc[i];
        if(inExpression)
        {
          if(c == '$' && i < desc.Length - 1 && desc[i + 1] == '{') //Nested expression
          {
            if(bs.Count == 0)
            {
              sb = new StringBuilder();
            }
            else
            {
              sb = bs.Pop();
            }
            ss.Push(sb);
            // Skips the '{' so that it does not become part of the formula.
            i++;
          }
          else if(c == '}') //End of expression
          {
            var expression = sb.ToString();

            //Check for .X decimal after expression
            var places = 0;
            // A ".N" suffix sets the decimal places. "${10/3}.2" gives places 2 and the output
            // "3.33", and the ".2" is consumed.
            if(i + 1 < desc.Length && desc[i + 1] == '.')
            {
              sb.Clear();
              for(var x = i + 2; x < desc.Length; x++)
              {
                if(!char.IsDigit(desc[x]))
                {
                  break;
                }
                sb.Append(desc[x]);
              }
              if(sb.Length > 0)
              {
                places = int.Parse(sb.ToString());
                i += sb.Length + 1; //Skip trailing digits and the decimal (don't forget skipping the }, the for loop does that)
              }
            }
            string output2;
            try
            {
              output2 = ParseExpression(expression, places, inVariable);
            }
            catch(ChillFormatException)
            {
              // A formula that cannot be evaluated stays visible in brackets, so "${a+1}" becomes
              // "[a+1]". Other exception types are not caught here.
              output2 = "[" + expression + "]";
            }
            ss.Pop();
            sb.Clear();
            // The cleared builder goes back to the pool for the next expression.
            bs.Push(sb);

            //Need to watch for nested expressions
            if(ss.Count == 0)
            {
              inExpression = false;
              output.Append(output2);
            }
            else
            {
              inExpression = true;
              // The inner result becomes text in the enclosing formula. "${2*${1+1}}" yields "2"
              // for the inner part, so the outer formula "2*2" gives "4".
              sb = ss.Peek();
              sb.Append(output2);
            }
          }
          else
          {
            sb.Append(c);
          }
        }
        else
        {
          if(c == '$' && i < desc.Length - 1 && desc[i + 1] == '{')
          {
            inExpression = true;  //Can stack these
            if(bs.Count == 0)
            {
              sb = new StringBuilder();
            }
            else
            {
              sb = bs.Pop();
            }
            ss.Push(sb);
            i++;
          }
          else
          {
            output.Append(c);
          }
        }
      }
      return output.ToString();
    }

    /// <summary>
    /// Evaluates the formula and returns it as a string: unrounded when inVariable is true,
    /// otherwise fixed to the given number of decimal places. Any syntax problem throws
    /// ChillFormatException.
    /// </summary>
    private static string ParseExpression(string formula, int places, bool inVariable)
    {
      formula = NormalizeFormula(formula);
      Stack<double> outputStack = new Stack<double>();

      double DoOperator(string op)
      {
        // The right operand was pushed last, so it is popped first; "8-3" gives 5, not -5.
        double right = outputStack.Pop();
        double left = outputStack.Pop();
        switch(op)
        {
          case "*":
            return left * right;
          case "/":
            // This is double division, so dividing by zero gives infinity or NaN rather than
            // throwing.
            return left / right;
          case "+":
            return left + right;
          case "-":
            return left - right;
          default:
            throw new ChillFormatException(op + " is an unknown operator.");
        }
      }

      double DoFunction(string op)
      {
        switch(op)
        {
          case "min":
            return Math.Min(outputStack.Pop(), outputStack.Pop());
          case "max":
            return Math.Max(outputStack.Pop(), outputStack.Pop());
          case "gt":
            // The first pop is the second argument, so gt(a,b) tests b < a, which means a > b. For
            // example, gt(5,3) returns 1.
            return outputStack.Pop() < outputStack.Pop() ? 1 : 0;
          case "lt":
            return outputStack.Pop() > outputStack.Pop() ? 1 : 0;
          case "cond":
            double c2 = outputStack.Pop();
            double c1 = outputStack.Pop();
            // cond(x,a,b) gives a when x > 0 and b otherwise; cond(0,4,9) returns 9.
            return outputStack.Pop() > 0 ? c1 : c2;
          default:
            throw new ChillFormatException(op + " is an unknown function.");
        }
      }

      Stack<string> operatorStack = new Stack<string>();
      var sb = new StringBuilder();
      char c;
      for(var i = 0; i < formula.Length; i++)
      {
        c = formula[i];
        bool isAlpha = false;
        if(char.IsLetterOrDigit(c) || c == '.')
        {
          isAlpha = true;
          sb.Append(c);
        }
        if(sb.Length > 0)
        {
          // A token ends at the first character that is not a letter, digit or '.'.
          if(!isAlpha || i == formula.Length - 1)  //Hit end of token
          {
            string num = sb.ToString();
            sb.Clear();
            //Is the token a number?
            double numberVal;
            // Invariant parsing reads "1.5" the same under any culture, and the Float style also
            // accepts exponents such as "1e3".
            if(double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out numberVal))
            {
              outputStack.Push(numberVal);
            }
            else
            {
              //Is the token a function? Look ahead for left paren
              var funcFound = false;
              // The look-ahead starts at the character that ended the token, so "min(" and "min ("
              // are both function calls.
              for(var j = i; j < formula.Length; j++)
              {
                var c2 = formula[j];
                if(!char.IsWhiteSpace(c2))
                {
                  funcFound = c2 == '(';
                  break;
                }
              }
              if(funcFound)
              {
                operatorStack.Push(num);
              }
              else
              {
                // A bare name not followed by "(", such as the x in "x+1", cannot be evaluated.
                throw new ChillFormatException("Invalid token in expression: " + num);
              }
            }
          }
        }
        if(!char.IsWhiteSpace(c) && !isAlpha)  //Skip whitespace
        {
          // Tracing "2+3*4-1": at '-', the '*' is applied (12), then the '+' (14), and '-' is
          // pushed; the final flush gives 13.
          if(_operatorPrecedence.ContainsKey(c.ToString()))
          {
            var o1 = c.ToString();
            //Pop higher precedence operators (since they need to be done before this one)
            while(operatorStack.Count > 0)
            {
              var o2 = operatorStack.Peek();
              // Because no table operator is right-associative, this pops while the top operator
              // has precedence greater than or equal to the current one. A function name or "(" on
              // top stops the loop.
              if(_operatorPrecedence.ContainsKey(o2) &&
                 (IsRightAssociative(o1) && _operatorPrecedence[o1] < _operatorPrecedence[o2] ||
                 (!IsRightAssociative(o1) && _operatorPrecedence[o1] <= _operatorPrecedence[o2])))
              {
                outputStack.Push(DoOperator(operatorStack.Pop()));
              }
              else
              {
                break;  //Nothing of higher precedence
              }
            }
            operatorStack.Push(o1);  //Always push the current op on top
          }
          else if(c == ',')  //Func param separator
          {
            //Process until left paren (the lefthand func)
            var hitParen = false;
            // Applies the pending operators of the finished argument so that its value sits on the
            // output stack. The "(" stays in place for the closing parenthesis.
            while(operatorStack.Count > 0)
            {
              if(operatorStack.Peek() == "(")  //This is good
              {
                hitParen = true;
                break;
              }
              var op2 = operatorStack.Pop();
              if(!_operatorPrecedence.ContainsKey(op2))
              {
                throw new ChillFormatException("Bad syntax in function parameters, are you missing a parenthesis?");
              }
              outputStack.Push(DoOperator(op2));
            }

            if(!hitParen)
            {
              throw new ChillFormatException("Bad syntax in function parameters, are you missing a parenthesis?");
            }
          }
          else if(c == '(') //Start priority group/function
          {
            operatorStack.Push(c.ToString());
          }
          else if(c == ')') //End priority group
          {
            //Pop until matching paren is found
            var hitParen = false;
            while(operatorStack.Count > 0)
            {
              var op2 = operatorStack.Pop();
              if(op2 == "(")
              {
                hitParen = true;
                break;
              }
              if(_operatorPrecedence.ContainsKey(op2))
              {
                outputStack.Push(DoOperator(op2));
              }
              else
              {
                throw new ChillFormatException("Mismatched parentheses.");
              }
            }

            if(!hitParen)
            {
              throw new ChillFormatException("Mismatched parentheses.");
            }

            // A function name under the matched "(" is called now, with its arguments on the
            // output stack. For "max(2,5)", the ')' pops "(", and "max" is called with 5 and 2,
            // giving 5.
            if(operatorStack.Count > 0)
            {
              var t = operatorStack.Peek();
              if(!(_operatorPrecedence.ContainsKey(t) || t == "("))
              {
                var o1 = operatorStack.Pop();
                outputStack.Push(DoFunction(o1));  //Execute the func with the items on the top of outputstack
              }
            }
          }
          else
          {
            throw new ChillFormatException("Invalid character in formula: " + c.ToString());
          }
        }
      }

      //Flush out remaining operators from the operator stack
      while(operatorStack.Count > 0)
      {
        // Leftover operators are applied top first; a leftover "(" means a parenthesis was never
        // closed.
        var op = operatorStack.Pop();
        if(op == "(")
        {
          throw new ChillFormatException("Mismatched parentheses.");
        }
        if(_operatorPrecedence.ContainsKey(op))
        {
          outputStack.Push(DoOperator(op));
        }
      }
      // Exactly one value must remain. An empty formula leaves none and "2 3" leaves two, and both
      // throw.
      if(outputStack.Count != 1)
      {
        throw new ChillFormatException("Invalid formula.");
      }
      if(inVariable)
      {
        return outputStack.Pop().ToString();  //Don't round, so the addon can
      }
      else
      {
        // For example, 3.333 with places 2 becomes "3.33", and with places 0 it becomes "3".
        return outputStack.Pop().ToString($"F{places}");
      }
    }
  }
}
