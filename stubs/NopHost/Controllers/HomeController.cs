// The example host doing nopCommerce's part: the home page and the sign-in page a challenge leads to.
using Microsoft.AspNetCore.Mvc;

namespace NopHost.Controllers;

public class HomeController : Controller
{
    public IActionResult Index() => View();
}

public class CustomerController : Controller
{
    public IActionResult Login(string returnUrl) => View(model: returnUrl);
}
