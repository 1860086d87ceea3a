using System.Net;

namespace GoCardlessPayment.Tests;

/// <summary>A browser of its own (cookies, so its own customer) that follows redirects by hand across the host and the GoCardless page.</summary>
public sealed class Shopper : IDisposable
{
    private readonly HttpClient _client = new(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() })
    {
        BaseAddress = new Uri(StoreFixture.HostUrl)
    };

    public Uri Url { get; private set; }
    public List<Uri> Visited { get; } = [];
    public string Page { get; private set; }
    public HttpStatusCode Status { get; private set; }

    public Task<Shopper> GetAsync(string url) => SendAsync(new HttpRequestMessage(HttpMethod.Get, url));

    public Task<Shopper> PostAsync(string url, Dictionary<string, string> form = null) =>
        SendAsync(new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(form ?? []) });

    /// <summary>Places an order for the sample cart with the given payment method and follows it to the GoCardless page.</summary>
    public async Task<Guid> CheckoutAsync(string currency = "GBP", string paymentMethod = "Payments.GoCardless")
    {
        await PostAsync("/Checkout/SetCurrency", new() { ["currencyCode"] = currency, ["paymentMethod"] = paymentMethod });
        await PostAsync("/checkout", new()
        {
            ["PaymentMethod"] = paymentMethod, ["FirstName"] = "Ada", ["LastName"] = "Lovelace", ["Email"] = "ada@example.com",
            ["Address1"] = "1 High Street", ["City"] = "London", ["ZipPostalCode"] = "N1 1AA", ["CountryId"] = "1", ["confirm"] = ""
        });
        var redirect = Visited.LastOrDefault(url => url.AbsolutePath.StartsWith("/GoCardlessPayment/Redirect/"));
        return redirect == null ? Guid.Empty : Guid.Parse(redirect.Segments.Last());
    }

    /// <summary>Presses a button of the GoCardless hosted page (approve or exit).</summary>
    public Task<Shopper> OnGoCardlessPageAsync(string button) => PostAsync(new Uri(Url, Url.AbsolutePath + "/" + button).ToString());

    private async Task<Shopper> SendAsync(HttpRequestMessage request)
    {
        var response = await _client.SendAsync(request);
        for (var hops = 0; response.Headers.Location != null && hops < 10; hops++)
        {
            var next = new Uri(request.RequestUri.IsAbsoluteUri ? request.RequestUri : new Uri(_client.BaseAddress, request.RequestUri), response.Headers.Location);
            Visited.Add(next);
            request = new HttpRequestMessage(HttpMethod.Get, next);
            response = await _client.SendAsync(request);
        }
        Url = request.RequestUri.IsAbsoluteUri ? request.RequestUri : new Uri(_client.BaseAddress, request.RequestUri);
        Status = response.StatusCode;
        Page = await response.Content.ReadAsStringAsync();
        return this;
    }

    public void Dispose() => _client.Dispose();
}
