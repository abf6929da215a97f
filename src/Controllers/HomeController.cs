/*
 * Serves the default MVC home page view, setting its title to "Home Page".
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace velvoVel.Controllers
{
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            ViewBag.Title = "Home Page";

            return View();
        }
    }
}
