namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain;

/// <summary>
/// Access token and environment used for one call to the GoCardless API
/// </summary>
public class GoCardlessCredentials
{
    public string? AccessToken { get; set; }

    public bool IsTest { get; set; }

    public bool IsComplete => !string.IsNullOrWhiteSpace(AccessToken);

    public string BaseUrl => IsTest ? GoCardlessDefaults.SandboxBaseUrl : GoCardlessDefaults.LiveBaseUrl;
}
