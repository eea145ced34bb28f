using System.Net;
using System.Net.Http;

namespace TrackerAgent.Cloud;

/// <summary>The signed-in cloud account: its client, workspaces, the selected one and the current task.</summary>
public static class CloudSession
{
    public static ApiClient Api { get; set; } = null!;
    public static string Email { get; private set; } = "";
    public static Me? Me { get; private set; }
    public static List<Company> Companies { get; private set; } = [];
    public static Company? SelectedCompany { get; private set; }
    public static CloudTask? SelectedTask { get; set; }

    /// <summary>Raised when a call answered 401: the session has expired.</summary>
    public static event Action? Expired;

    /// <summary>The selected workspace's value of a permission, or "" when absent.</summary>
    public static string Permission(string name) => Me?.Permissions.GetValueOrDefault(name) ?? "";

    public static async Task SignInAsync(string email, string password)
    {
        await Api.LoginAsync(email, password);
        Email = email;
        Companies = await Api.GetCompaniesAsync();
        await SelectCompanyAsync(Companies[0]);
    }

    public static async Task SelectCompanyAsync(Company company)
    {
        SelectedCompany = company;
        Api.CompanyId = company.Id;
        Me = await Api.GetMeAsync();
    }

    public static void SignOut()
    {
        Api.Token = null;
        Api.CompanyId = null;
        Me = null;
        SelectedCompany = null;
        SelectedTask = null;
    }

    public static void NotifyIfExpired(Exception ex)
    {
        if (ex is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized }) Expired?.Invoke();
    }
}
