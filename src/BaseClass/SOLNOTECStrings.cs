namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Texts that carry a leading number for their lookup.
    /// </summary>
    public class SOLNOTECStrings
    {
        /// <summary>
        /// The text without its leading number, and without the same number where the text also
        /// ends with it: "12 Button" and "12Button12" both give "Button".
        /// </summary>
        public string JPL(string text)
        {
            int digits = 0;
            while (digits < text.Length && char.IsDigit(text[digits]))
                digits++;
            if (digits == 0)
                return text;

            string number = text.Substring(0, digits);
            string rest = text.Substring(digits).TrimStart();
            return rest.EndsWith(number) ? rest.Substring(0, rest.Length - number.Length) : rest;
        }
    }
}
