using Microsoft.UI.Dispatching;

namespace AlmeBex.Views.Dashboard;

/// <summary>
/// The admin's card about course references (an ended commitment, a duplicate course). The cloud
/// schema here keeps no courses, so there is nothing to load and no card to show.
/// </summary>
public static class CourseOverlapNotice
{
    public static Task RefreshAsync(DispatcherQueue dispatcher) => Task.CompletedTask;
}
