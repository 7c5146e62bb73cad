/*
 * Names the home checklist steps and derives each step's telemetry key.
 */
namespace AlmeBex.Core.Onboarding;

public enum HomeChecklistStep
{
    ImportBook,
    HearItOut,
    BuildASet,
    AskJas,
}

public static class HomeChecklistStepKeys
{
    /// <summary>
    /// An underscore goes before each later capital and every letter is lowered, so AskJas gives
    /// ask_jas.
    /// </summary>
    extension(HomeChecklistStep step)
    {
        /// <summary>The step's name in telemetry, e.g. "import_book".</summary>
        public string Key => string.Concat(step.ToString().Select((c, i) => i > 0 && char.IsUpper(c) ? "_" + char.ToLowerInvariant(c) : char.ToLowerInvariant(c).ToString()));
    }
}
