/*
 * Validates and evaluates Flee expressions, either plain boolean conditions or "name = expression"
 * forms whose left side must be an allowed result name. Text passes through
 * HasResultAndExpression, which keeps only the right side, then ConvertHoursMinToDecimal, which
 * turns hh:mm times into decimal hours and commas into points, and is then compiled against a
 * context from CreateExpressionContext. CheckSyntax runs the same path against dummy values and
 * reports the first error as a code and a message.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Flee.PublicTypes;
using Quavador.Libraries.Utilities.Expression;
using System.Globalization;

namespace Quavador.Libraries.Utilities
{
    /// <summary>
    /// Base for the owner object given to ExpressionContext; Flee resolves names in expressions
    /// against the owner's members.
    /// </summary>
    public abstract class ExpressionVariables
    {
    }

    public class ExpressionParser
    {
        /// <summary>
        /// Non-bool results are always checked with mustReturnResult, so resultVars must be
        /// non-empty: "Total = 8:30 * 2" with resultVars ["total"] evaluates "8.5 * 2", giving 17
        /// for a double T. Failures propagate as exceptions.
        /// </summary>
        public static T Evaluate<T>(ExpressionContext context, string expression, List<string> resultVars)
        {
            if (typeof(T) != typeof(bool))
            {
                expression = HasResultAndExpression(expression, true, resultVars);
            }

            expression = ConvertHoursMinToDecimal(expression);
            IGenericExpression<T> genericExpression = context.CompileGeneric<T>(expression);

            return genericExpression.Evaluate();
        }
        
        /// <summary>
        /// Names are maximal runs of letters, so digits, underscores and other characters split
        /// them: "ab1cd" yields "ab" and "cd". Each name is kept once, in the casing found in the
        /// expression, if it equals a property of T ignoring case. With rightSideOnly the scan
        /// starts at the first '='; without an '=' the whole text is scanned.
        /// </summary>
        public static List<string> GetVariablesFromExpression<T>(string expression, bool rightSideOnly)
        {
            PropertyInfo[] variables = typeof(T).GetProperties();
            List<string> returnVar = new List<string>();

            string name;
            if (rightSideOnly)
            {
                int pos = expression.IndexOf('=');
                if (pos >= 0)
                {
                    expression = expression.Substring(pos);
                }
            }
            
            for (int i = 0, len=expression.Length; i < len; i++)
            {
                name = string.Empty;
                while (i < len && char.IsLetter(expression[i]))
                {
                    name += expression[i++].ToString();
                }
                
                if (name.Length > 0)
                {
                    for (int j = 0; j < variables.Length && !returnVar.Contains(name); j++)
                    {
                        if (variables[j].Name.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            returnVar.Add(name);
                        }
                    }
                }
            }

            return returnVar;
        }

        /// <summary>
        /// Returns the trimmed text before the first '=', in the expression's own casing, when it
        /// matches a property of T ignoring case; otherwise, or without an '=', returns an empty
        /// string.
        /// </summary>
        public static string GetResultFromExpression<T>(string expression)
        {
            PropertyInfo[] variables = typeof(T).GetProperties();
            string resultVarName = string.Empty;

            int pos = expression.IndexOf('=');
            if (pos >= 0)
            {
                resultVarName = expression.Substring(0, pos).Trim();
            }

            if (resultVarName.Length > 0)
            {
                for (int i = 0; i < variables.Length; i++)
                {
                    if (variables[i].Name.Equals(resultVarName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        return resultVarName;
                    }
                }
            }
            
            return string.Empty;
        }

        /// <summary>
        /// ExpressionException failures are returned through parseResult and problem rather than
        /// thrown; success leaves OK and an empty problem.
        /// </summary>
        public static void CheckSyntax<T>(string expression, bool mustReturnResult, ExpressionVariables dummy, out string problem, out ExpressionParseResult parseResult, List<string> resultVars)
        {
            parseResult = ExpressionParseResult.OK;
            problem = string.Empty;

            try
            {
                if (typeof(T) != typeof(bool))
                {
                    expression = HasResultAndExpression(expression, mustReturnResult, resultVars);
                }

                IsExpressionValid<T>(expression, CreateExpressionContext(dummy));
            }
            catch (ExpressionException ee)
            {
                parseResult = ee.Result;
                problem = ee.Message;
            }
        }
        

        public static ExpressionContext  CreateExpressionContext(ExpressionVariables  variables)
        {
	        ExpressionContext  context = new ExpressionContext (variables);

            // InvariantCulture itself is read-only, so a new instance is built from its LCID to
            // allow changing ListSeparator. With ';' as the argument separator, commas stay free
            // to be rewritten as decimal points by ConvertHoursMinToDecimal.
            CultureInfo ci = new CultureInfo(System.Globalization.CultureInfo.InvariantCulture.LCID);
            ci.TextInfo.ListSeparator = ";";
            context.Options.ParseCulture = ci;

            //Math functions
	        context.Imports.AddType(typeof(Math));

            //Date functions
            context.Imports.AddType(typeof(DateTime));

            //Custom functions
            context.Imports.AddType(typeof(DateTimeEx));
	        
            return context;
        }

        static string ConvertHoursMinToDecimal(string expression)
        {
            int pos = 0;
            while ((pos = expression.IndexOf(':', pos)) > 0)
            {
                
                string val = expression.Substring(pos + 1, Math.Min(2, expression.Length - pos - 1));
                if ((val.Length == 2) && 
                    char.IsDigit(val[0]) &&
                    char.IsDigit(val[1]) &&
                    Convert.ToDouble(val) < 60)
                {
                    // Example: "8:30" gives val "30", 30/60 = 0.5 prints as "0.5" and trims to
                    // ".5", so the text becomes "8.5"; "8:00" becomes "8". Every occurrence of the
                    // same ":mm" is replaced at once, so the scan restarts at 0.
                    expression = expression.Replace(":" + val, (Convert.ToDouble(val)/60).ToString().TrimStart(new char[] { '0' }));
                    pos = 0;
                }
                else
                {
                    // Anything other than two digits below 60 after a ':' is rejected.
                    throw new ExpressionException(ExpressionParseResult.InvalidHoursMinutesSpecified, val);

                }
            }

            // This also normalizes fractions printed above with a decimal comma, such as ",5"
            // under cultures that use one.
            if (expression.IndexOf(",") >= 0)
            {
                expression = expression.Replace(",", ".");
            }

            return expression;
        }


        /// <summary>
        /// Compiling alone would not reveal runtime errors, so the expression is also evaluated
        /// once; null or empty text counts as valid. Every failure is rethrown with the expression
        /// prepended to the message, keeping the code of this file's ExpressionException and using
        /// InvalidExpression for anything else.
        /// </summary>
        static void IsExpressionValid<T>(string expression, ExpressionContext context)
        {
	        try
	        {
                if (!string.IsNullOrEmpty(expression))
                {
                    expression = ConvertHoursMinToDecimal(expression);
                    IGenericExpression<T> e = context.CompileGeneric<T>(expression);
                    e.Evaluate();
                }
	        }
	        catch (ExpressionException ee)
	        {
                throw new ExpressionException(ee.Result, expression + "\n" + ee.Message);
	        }
            catch (Exception eexc)
            {
                throw new ExpressionException(ExpressionParseResult.InvalidExpression, expression + "\n" + eexc.Message);
            }
        }

        /// <summary>
        /// Returns the trimmed right side of "name = expression". Checks in order: with
        /// mustReturnResult the list must be non-empty; an '=' is required unless the text is empty
        /// and no result is required, in which case the empty text is returned; the left side must
        /// be non-empty and match a list entry ignoring case, so a null list always fails here; the
        /// right side must be non-empty.
        /// </summary>
        static string HasResultAndExpression(string expression, bool mustReturnResult, List<string> resultVars)
        {   
            if (mustReturnResult)
            {
                if ((resultVars == null) || (resultVars.Count == 0))
                {
                    throw new ExpressionException(ExpressionParseResult.NoExpressionSpecified, expression);
                }
            }

            expression = expression.Trim();
            int pos = expression.IndexOf('=');
            if (pos < 0)
            {
                if (mustReturnResult || (expression.Trim().Length > 0))
                {
                    throw new ExpressionException(ExpressionParseResult.NoResultSpecified, expression);
                }

                return expression;
            }
    
            string result = expression.Substring(0, pos).Trim();
            // The trimmed text contains '=' at this point, so it is never empty and an empty left
            // side always throws NoResultSpecified.
            if (result.Length == 0)
            {
                if (mustReturnResult || (expression.Trim().Length > 0))
                {
                    throw new ExpressionException(ExpressionParseResult.NoResultSpecified, expression);
                }
            }

            int index = resultVars == null ? -1 : resultVars.Count - 1;
            for (; index >= 0; index--)
            {
                if (result.Equals(resultVars[index], StringComparison.CurrentCultureIgnoreCase))
                {
                    break;
                }
            }
    
            if (index < 0)
            { 
                throw new ExpressionException(ExpressionParseResult.InvalidResult, result + " (" + expression + ")");
            }
    
            expression = expression.Substring(pos + 1).Trim();
            if (expression.Length == 0)
            {
                throw new ExpressionException(ExpressionParseResult.NoExpressionSpecified, string.Empty);
            }
    
            return expression;
        }
    }

    /// <summary>
    /// Carries an ExpressionParseResult code next to the message; CheckSyntax copies both into its
    /// out parameters.
    /// </summary>
    class ExpressionException : ApplicationException
    {
        public ExpressionParseResult Result { get; set; }

        public ExpressionException(ExpressionParseResult result, string message)
            : base(message)
        {
            this.Result = result;
        }
    }
}
