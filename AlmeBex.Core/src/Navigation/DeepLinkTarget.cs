/*
 * Lists five named deep-link destinations inside the app.
 */
namespace AlmeBex.Core.Navigation;

public enum DeepLinkTarget
{
    AskJas,
    AssignmentOverview,
    BookTeam,
    Inbox,
    Share,
}
