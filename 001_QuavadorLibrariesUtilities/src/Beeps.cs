namespace Quavador.Libraries.Utilities
{
    #region Constants / Enum Declarations

    /// <summary>
    /// Beeps is an enumeration that lists the different types of beep that can be produced.
    /// </summary>
    public enum Beeps : uint
    {
        ///<summary>A simple system beep.</summary>
        Simple = 0xFFFFFFFF,

        ///<summary>Information - a system asterisk sound.</summary>
        Asterisk = 64,

        ///<summary>Attention - a system exclamation sound.</summary>
        Exclamation = 48,

        ///<summary>Serious - a system 'hand' sound.</summary>
        Hand = 16,

        ///<summary>Quiestion - a system question sound.</summary>
        Question = 32,

        ///<summary>
        /// Uses the system Default tone to beep. You can change this using the control panel
        /// 'Sounds and Multimedia' dialog box.
        /// </summary>
        Default = 0,

        ///<summary>No beep!.</summary>
        NoBeep = 0xF000000F
    }

    #endregion

}
