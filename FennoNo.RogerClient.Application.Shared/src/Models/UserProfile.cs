namespace FennoNo.RogerClient.Application.Shared.Models;

/// <summary>
/// The signed-in user as the server describes them.
/// </summary>
public class UserProfile
{
    public int UserId { get; set; }

    public string UserName { get; set; }

    public string Name { get; set; }

    public string Surname { get; set; }

    public string EmailAddress { get; set; }

    public bool SignedBySingleSignOn { get; set; }
}
