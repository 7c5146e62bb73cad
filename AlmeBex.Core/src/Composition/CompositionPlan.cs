namespace AlmeBex.Core.Composition;

/// <summary>The optional story skeleton a CHILD fills in while composing. Field names come
/// from <see cref="CompositionPlanShape"/>.</summary>
public sealed class CompositionPlan
{
    private readonly Dictionary<string, string> planValues = [];

    public bool IsEmpty => this.planValues.Count == 0;

    public string? this[string key]
    {
        set
        {
            // Only keys listed in CompositionPlanShape.AllKeys may be set.
            Contract.Requires(CompositionPlanShape.AllKeys.Contains(key));
            // Removing first means a null, empty or whitespace-only value clears the field. Only
            // non-blank trimmed text is kept, so IsEmpty means no field has content.
            this.planValues.Remove(key);

            var trimmed = value?.Trim() ?? "";
            if (trimmed.Length > 0)
            {
                this.planValues[key] = trimmed;
            }
        }
    }

    public IReadOnlyDictionary<string, string> Values => this.planValues;
}
