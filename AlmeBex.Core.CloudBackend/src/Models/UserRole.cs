namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>
/// A member's role in a family, stored as its lowercase name in <c>users.role</c>.
/// </summary>
public enum UserRole
{
    Visitor,
    Member,
    User,
    Admin,
    Manager,
    Parent,
    Teacher,
    Student,
    Adult,
    Editor,
}
