/*
 * Plain data record for the current user's authentication state, management permission, name and
 * email.
 */
namespace MassTransit.AspNetCore.Models;

public record CurrentUserModel
{
    public bool IsAuthenticated { get; init; }
    public bool CanManage { get; init; }
    public string Name { get; init; }
    public string Email { get; init; }
}
