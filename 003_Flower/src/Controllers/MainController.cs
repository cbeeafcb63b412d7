/*
 * Serves the main shop page and the flowers and gifts pages, each returning its default view with
 * no model.
 */
using System.Web;
using System.Web.Mvc;

namespace Flower.Controllers
{
    public class MainController : Controller
    {
        //
        // GET: /Main/
        public ActionResult Main()
        {
            return View();
        }

        public ActionResult Flowers()
        {
            return View();
        }
        public ActionResult Gifts()
        {
            return View();
        }
    }
}
