using System;
using System.Web;
using System.Web.Mvc;
using Flower.Models;

namespace Flower.Controllers
{
    public class LogInController : Controller
    {
        private IUser iu;
       
        public LogInController(IUser i)
        {
            iu = i;
        }

        //
        // GET: /LogIn/
        public ActionResult LogIn()
        {
            return View();
        }
        public ActionResult Register()
        {
            return View();
        }
        [HttpPost]
        public ActionResult LogIn(customer cu)
        {
            String result = iu.LogIn(cu);
            String ad = "admin";
            // The session keeps who logged in, for the pages only the admin may use.
            Session["user"] = result;

            if (result == ad)
            {
                return RedirectToAction("Admin", "Admin");
            }
            else if (result == null)
            {
                return View();
            }
            else
                return RedirectToAction("Main", "Main");
            }
        }
    }
