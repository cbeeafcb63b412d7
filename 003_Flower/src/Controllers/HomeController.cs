/*
 * Serves the static home, about and contact pages, each returning its default view with no model.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace Flower.Controllers
{
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }

        public ActionResult About()
        {
            return View();
        }

        public ActionResult Contact()
        {
            return View();
        }
    }
}
