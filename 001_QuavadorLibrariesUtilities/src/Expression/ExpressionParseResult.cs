namespace Quavador.Libraries.Utilities.Expression
{
    /// <summary>
    /// An enumeration representing the possible results from a call to TryParse.
    /// </summary>
    public enum ExpressionParseResult
    {
        /// <summary>
        /// No error was encountered while parsing the string.
        /// </summary>
        OK,

        /// <summary>
        /// The specified time was invalid (e.g. 3:60).
        /// </summary>
        InvalidResult,

        /// <summary>
        /// The specified expression was invalid.
        /// </summary>
        InvalidExpression,

        /// <summary>
        /// The specified string did not contain a time result.
        /// </summary>
        NoResultSpecified,

        /// <summary>
        /// The specified string was null or contained only whitespace.
        /// </summary>
        NoExpressionSpecified,

        /// <summary>
        /// Invalid hours h:m:s specified
        /// </summary>
        InvalidHoursMinutesSpecified
    }
}
