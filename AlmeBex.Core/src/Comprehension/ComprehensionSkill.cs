namespace AlmeBex.Core.Comprehension;

/// <summary>The reading skill a comprehension item checks.</summary>
public enum ComprehensionSkill
{
    Literal,
    Inference,
    Vocabulary,
}
