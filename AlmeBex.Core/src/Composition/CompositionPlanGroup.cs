/*
 * Two composition plan groups; Core comes first, so it is the default value.
 */
namespace AlmeBex.Core.Composition;

public enum CompositionPlanGroup
{
    Core,
    Flow,
}
