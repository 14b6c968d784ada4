namespace LinkedElementSelector
{
    /// <summary>
    /// Outcome of a select request: the elements found, those that could not be found, the size
    /// of the selection afterwards and how many of it were already selected before adding.
    /// </summary>
    internal sealed class SelectResult
    {
        public int Found { get; }
        public int Skipped { get; }
        public int Total { get; }
        public int Existing { get; }

        public SelectResult(int found, int skipped, int total, int existing)
        {
            Found = found;
            Skipped = skipped;
            Total = total;
            Existing = existing;
        }

        public override string ToString()
        {
            if (Found == 0) return "Nothing was selected: none of the " + Skipped + " element(s) could be found.";
            string text = Existing > 0
                ? "Added " + Found + " element(s) to the " + Existing + " already selected; " + Total + " now selected."
                : "Selected " + Total + " element(s).";
            return Skipped > 0 ? text + " " + Skipped + " could not be found." : text;
        }
    }
}
