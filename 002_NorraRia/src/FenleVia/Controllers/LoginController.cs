using Microsoft.AspNetCore.Mvc;

namespace FenleVia.Controllers
{
    /// <summary>
    /// MVC Controller for the TVTools API login/authentication page.
    /// </summary>
    public class LoginController : Controller
    {
        /// <summary>
        /// Action method to display the login page.
        /// </summary>
        /// <returns>The ASP.NET Core view result for the login page.</returns>
        public IActionResult Index()
        {
            // This renders the view resolved by convention for this controller and action, with no
            // model.
            return View();
        }
    }
}
