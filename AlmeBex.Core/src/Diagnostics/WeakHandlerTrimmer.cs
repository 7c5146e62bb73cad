using System.Reflection;

namespace AlmeBex.Core.Diagnostics;

/// <summary>
/// Drops delegates on pages the user left behind from weak handler lists
/// that attach a handler's lifetime to its target.
///
/// <para>Dead entries are removed on their own terms, without calling Equals on them.
/// Entries whose target is alive are left alone. A page the user is still on gets
/// a fresh delegate the next time its list is built, so removing the dead ones
/// only releases the pages that would otherwise stay alive.</para>
///
/// <para>The lists are private platform fields, reached by reflection under the names given to
/// the constructor. The check has to run on the UI thread.</para>
/// </summary>
public sealed class WeakHandlerTrimmer
{
    /// <summary>
    /// Default private member names that are reached by reflection. If the platform renames any of
    /// them, the lookup no longer finds that member.
    /// </summary>
    public const string UnoCollectionField = "_invalidateRenderHandlers";
    public const string UnoTrimMethod = "Trim";
    public const string UnoHandlersField = "_handlers";
    public const string UnoLockField = "_lock";
    public const string UnoEntryTargetProperty = "Target";

    /// <summary>
    /// Despite the name, this also matches public instance members, so a public member with the
    /// same name is found too.
    /// </summary>
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    private readonly string _collectionField;
    private readonly string _trimMethod;
    private readonly string _handlersField;
    private readonly string _lockField;
    private readonly string _entryTargetProperty;
    private readonly TimeSpan _minInterval;

    /// <summary>
    /// Lookups are cached per concrete type. A null entry records that the type lacks the field, so
    /// the search is not repeated. These dictionaries are unsynchronised, so use the trimmer from
    /// one thread.
    /// </summary>
    private readonly Dictionary<Type, FieldInfo?> _fieldOf = new();
    private readonly Dictionary<Type, (MethodInfo Trim, FieldInfo Handlers, FieldInfo Lock)> _membersOf = new();
    /// <summary>
    /// A null entry likewise records that an entry type has no target property.
    /// </summary>
    private readonly Dictionary<Type, PropertyInfo?> _targetOf = new();
    private DateTimeOffset? _lastTrim;
    private string? _disabledReason;

    public WeakHandlerTrimmer(
        TimeSpan minInterval,
        string collectionField = UnoCollectionField,
        string trimMethod = UnoTrimMethod,
        string handlersField = UnoHandlersField,
        string lockField = UnoLockField,
        string entryTargetProperty = UnoEntryTargetProperty)
    {
        _minInterval = minInterval;
        _collectionField = collectionField;
        _trimMethod = trimMethod;
        _handlersField = handlersField;
        _lockField = lockField;
        _entryTargetProperty = entryTargetProperty;
    }

    /// <summary>
    /// Why trimming has stopped entirely, or null while it is still running.
    /// </summary>
    public string? DisabledReason
    {
        get => _disabledReason;
        private set => _disabledReason = value;
    }
}
