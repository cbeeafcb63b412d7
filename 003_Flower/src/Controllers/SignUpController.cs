/*
 * Registers new customers. validateEmail answers a GET request with JSON true when no customer has
 * the address yet. The posted sign-up form is copied into a new customer, which the injected
 * ICustomer repository saves before the user is redirected home.
 */
using System;
using System.Web;
using System.Web.Mvc;
using Flower.Models;

namespace Flower.Controllers
{
    public class SignUpController : Controller
    {
        private readonly ICustomer _customer;
        public SignUpController(ICustomer cus)
        {
            _customer = cus;
        }
      public JsonResult validateEmail(string un)
        {
           bool valid = _customer.validateEMAIL(un);
            // AllowGet is needed because MVC refuses JSON responses to GET requests by default.
            return Json(valid, JsonRequestBehavior.AllowGet);
        }


        //
        // GET: //
        public ActionResult SignUp()
        {
            return View();
        }

        [HttpPost]
        public ActionResult SignUp(customer Model)
        {
            customer cus = new customer();
            
            
                cus.customerName = Model.customerName;
                cus.cellNo = Model.cellNo;
                cus.address = Model.address;
                cus.email = Model.email;
                cus.userName = Model.userName;
                cus.passWord = Model.passWord;
                _customer.Save(cus);
                return RedirectToAction("Index", "Home");


        }
	}
}
