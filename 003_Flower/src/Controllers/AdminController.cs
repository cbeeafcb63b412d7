/*
 * Lets the admin user add flower products with an uploaded image, and lists all products. Each
 * upload action first checks the session user set by LogInController and sends anyone else to the
 * login page. A posted form must have a file, within the size limit and of a declared jpeg or gif
 * type. It is then copied into a new product that the injected IProduct repository saves. Gallery
 * reads products directly through the entity context.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.IO;
using Flower.Models;

namespace Flower.Controllers
{
    public class AdminController : Controller
    {
        private readonly IProduct _products;
        public AdminController(IProduct pro)
        {
            _products = pro;
        }
        //
        // GET: /Admin/
        public ActionResult Admin()
        {
            if (!IsAdmin())
                return RedirectToAction("LogIn", "LogIn");
            return View();
        }

        [HttpPost]
        public ActionResult Admin(product Model, HttpPostedFileBase uploadFile)
        {
            if (!IsAdmin())
                return RedirectToAction("LogIn", "LogIn");
            if (uploadFile == null)
            {
                ModelState.AddModelError("CustomError", "Please select a file");
                return View();
            }
            // 2097152 bytes is 2 × 1024 × 1024, the 2 MB limit; a file of exactly that size
            // passes.
            if (uploadFile.ContentLength > 2097152)
            {
                ModelState.AddModelError("CustomError", "File size must be less than 2 MB");
                return View();
            }
            if (uploadFile.ContentType!="image/jpeg" && uploadFile.ContentType!="image/gif")
            {
                ModelState.AddModelError("CustomError", "File type Allowed: jpeg and gif");
                return View();
            }
            else
            {
                // A fresh product is built instead of saving the bound model, so only the name,
                // cost and file details set here reach the database.
                product pr = new product();
                pr.productName = Model.productName;
                pr.ImageSize = uploadFile.ContentLength;
                pr.productCost = Model.productCost;
                pr.FileName = uploadFile.FileName;

                byte[] uploadedImage = new byte[uploadFile.ContentLength];
                uploadFile.InputStream.Read(uploadedImage, 0, uploadFile.ContentLength);
                pr.ImageData = uploadedImage;
                _products.Save(pr);
                return RedirectToAction("Gallery");
            }

        }

        // Only the admin that logged in (LogInController keeps the user in the session) adds products.
        private bool IsAdmin()
        {
            // Calling Equals on the literal handles a missing session value, since null gives
            // false.
            return "admin".Equals(Session["user"]);
        }

        public ActionResult Gallery()
        {
            List<product> ims = new List<product>();
            using (FlowersEntities2 dc = new FlowersEntities2())
            {
                ims = dc.product.ToList();
            }
            return View(ims);
        }
	}
}
