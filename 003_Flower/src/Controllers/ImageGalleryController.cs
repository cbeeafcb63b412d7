/*
 * Shows the image gallery page and a list of every stored product for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Flower.Models;

namespace Flower.Controllers
{
    public class ImageGalleryController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }

        //to get list of all images from database to image gallery
        public ActionResult Gallery()
        {
            List<product> ims = new List<product>();
            using (FlowersEntities2 dc = new FlowersEntities2())
            {
                // ToList runs the query before the using block disposes the context, so the view
                // gets already loaded objects.
                ims = dc.product.ToList();
            }
            return View(ims);
        }
    }
}
