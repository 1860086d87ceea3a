using System.Net;
using System.Text.RegularExpressions;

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

    /// <summary>Back in the store after GoCardless, reloads the pending page until it moves on (5 s at most).</summary>
    public async Task LeavePendingPageAsync()
    {
        for (var i = 0; i < 10 && Url.AbsolutePath.StartsWith("/GoCardlessPayment/"); i++)
        {
            await Task.Delay(500);
            await GetAsync(Url.PathAndQuery);
        }
    }

    /// <summary>Presses a button of the admin order page, with the amount to refund when given.</summary>
    public Task<Shopper> OnOrderPageAsync(int orderId, string button, string amount = null) => PostAsync($"/Admin/Order/Edit/{orderId}",
        amount == null ? new() { [button] = "x" } : new() { [button] = "x", ["amountToRefund"] = amount });

    /// <summary>The first group of the pattern in the html, decoded (e.g. a link's address).</summary>
    public static string Link(string html, string pattern) => WebUtility.HtmlDecode(Regex.Match(html, pattern).Groups[1].Value);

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
