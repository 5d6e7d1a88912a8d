/*
 * Plain data holder for an optional button: two strings (Kind and Value) and two flags, set either
 * through the four-argument constructor or through the properties.
 */
namespace Quavador.WebControls
{
    public class OptionalButton
    {
        /// <summary>
        /// Leaves both strings null and both flags false.
        /// </summary>
        public OptionalButton()
        {
        }

        public OptionalButton(string kind, string value, bool showinfoField, bool hitIsPunch)
        {
            Kind = kind;
            Value = value;
            ShowInfoField = showinfoField;
            HitIsPunch = hitIsPunch;
        }

        public string Kind { get; set; }

        public string Value { get; set; }

        public bool ShowInfoField { get; set; }

        public bool HitIsPunch { get; set; }
    }
}
