/*
 * Shows the login and register pages and checks posted credentials through the injected IUser. The
 * name it returns is stored in the session and chooses the next page: the admin page for the user
 * named admin, the login form again when no customer matched, and otherwise the main page.
 */
using System;
using System.Web;
using System.Web.Mvc;
using Flower.Models;

namespace Flower.Controllers
{
    public class LogInController : Controller
    {
        private IUser _users;
       
        public LogInController(IUser users)
        {
            _users = users;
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
            String result = _users.LogIn(cu);
            // The session keeps who logged in, for the pages only the admin may use.
            Session["user"] = result;

            if (result == "admin")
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
