/*
 * Tests the flower shop site in two ways: repository tests that reach a real PostgreSQL database
 * through Entity Framework, and controller tests that replace the HTTP context, session, file
 * upload and repositories with in-memory fakes. ShopDatabase's static constructor must run before
 * any repository is used, and ShopRepositoryTests forces this by calling the empty Open method
 * from its constructor. Database records get unique names so that repeated runs against one
 * database don't collide. Controller tests can share one Http object between controllers, so a
 * user stored in the session by log-in is still there when the admin page runs.
 */
using System;
using System.Configuration;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Mvc;
using Flower.Controllers;
using Flower.Models;
using Xunit;

namespace Flower.Tests
{
    /// <summary>
    /// The shop site's repositories run against the PostgreSQL database that 003_Flower/db/setup-postgres.sh makes
    /// (connection from FLOWER_SHOP_DB, else 127.0.0.1:5432, database flowers), as Web.config wires them.
    /// </summary>
    internal static class ShopDatabase
    {
        /// <summary>
        /// FLOWER_SHOP_DB, when set, replaces the whole default connection string.
        /// </summary>
        public static readonly string ConnectionString =
            Environment.GetEnvironmentVariable("FLOWER_SHOP_DB") ?? "Host=127.0.0.1;Port=5432;Database=flowers;Username=flower;Password=flower";

        /// <summary>
        /// Registers Npgsql under the provider name "Npgsql", the name given as provider= in the
        /// entity connection string added below.
        /// </summary>
        private class Configuration : DbConfiguration
        {
            public Configuration()
            {
                SetProviderServices("Npgsql", Npgsql.NpgsqlServices.Instance);
                SetProviderFactory("Npgsql", Npgsql.NpgsqlFactory.Instance);
            }
        }

        /// <summary>
        /// Runs once per app domain, on first access to ShopDatabase.
        /// </summary>
        static ShopDatabase()
        {
            // The EF configuration has to be in place before any context is created, which is why
            // it is set here, ahead of every repository.
            DbConfiguration.SetConfiguration(new Configuration());
            // Web.config's connection string, added to this test process's configuration.
            var strings = ConfigurationManager.ConnectionStrings;
            // The connection-string collection is read-only at run time. The loop walks the
            // collection's class and every base class, and clears each private bool field whose
            // name contains "readonly" so that the Add below is accepted. If no field matches,
            // nothing is cleared.
            for (var type = strings.GetType(); type != null; type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                    if (field.FieldType == typeof(bool) && field.Name.IndexOf("readonly", StringComparison.OrdinalIgnoreCase) >= 0)
                        field.SetValue(strings, false);
            // The entity connection string names the model's csdl, ssdl and msl resources in the
            // Flower assembly. It wraps the PostgreSQL connection string in quotes as the provider
            // connection string, because that string itself contains semicolons.
            strings.Add(new ConnectionStringSettings("FlowersEntities2",
                "metadata=res://Flower/Flowers.csdl|res://Flower/Flowers.ssdl|res://Flower/Flowers.msl;provider=Npgsql;provider connection string=\"" + ConnectionString + "\"",
                "System.Data.EntityClient"));
        }

        public static string Unique(string prefix)
        {
            // The "N" format gives 32 hex digits with no hyphens, and the first 12 are kept. For
            // example, Unique("u") gives "u" followed by 12 hex digits, 13 characters in all.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>
        /// Empty on purpose: calling it is what triggers the static constructor.
        /// </summary>
        public static void Open() { }
    }

    public class ShopRepositoryTests
    {
        public ShopRepositoryTests()
        {
            ShopDatabase.Open();
        }

        /// <summary>
        /// The customer is saved through the real repository, and its customerId is read back from
        /// the same object afterwards.
        /// </summary>
        private static customer SignUp(string userName, string passWord)
        {
            var cus = new customer { customerName = "Test " + userName, cellNo = "555", address = "1 Garden Way",
                email = userName + "@flower.test", userName = userName, passWord = passWord };
            new CustomerRepository().Save(cus);
            return cus;
        }

        [Fact]
        public void SignUp_saves_the_customer_and_the_email_check_then_finds_the_address()
        {
            var repository = new CustomerRepository();
            var userName = ShopDatabase.Unique("u");
            // validateEMAIL returns true while the address is still free and false once a customer
            // with that address is saved.
            Assert.True(repository.validateEMAIL(userName + "@flower.test"));

            var cus = SignUp(userName, "tulip");

            Assert.True(cus.customerId > 0);
            Assert.False(repository.validateEMAIL(userName + "@flower.test"));
        }

        [Fact]
        public void LogIn_returns_the_user_or_null()
        {
            var users = new UserRepositry();
            var userName = ShopDatabase.Unique("u");
            SignUp(userName, "tulip");

            // LogIn returns the user name when the password matches and null when it doesn't.
            Assert.Equal(userName, users.LogIn(new customer { userName = userName, passWord = "tulip" }));
            Assert.Null(users.LogIn(new customer { userName = userName, passWord = "rose" }));
        }

        [Fact]
        public void Product_saves_with_its_image_and_the_gallery_lists_it()
        {
            var name = ShopDatabase.Unique("p");
            var image = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 1, 2, 3, 0xFF, 0xD9 };
            // ImageSize is set from the array's length, and the bytes are later compared element
            // by element after the round trip through the database.
            new ProductRepository().Save(new product { productName = name, productCost = 12.5m, FileName = "rose.jpg", ImageSize = image.Length, ImageData = image });

            var result = (ViewResult)new ImageGalleryController().Gallery();

            // The gallery model is cast to List<product>. Assert.Single with a predicate fails
            // unless exactly one listed product has this run's unique name.
            var saved = Assert.Single((System.Collections.Generic.List<product>)result.Model, p => p.productName == name);
            Assert.Equal(12.5m, saved.productCost);
            Assert.Equal("rose.jpg", saved.FileName);
            Assert.Equal(image, saved.ImageData);
        }
    }

    public class ShopControllerTests
    {
        /// <summary>
        /// A missing key returns null rather than throwing, because the admin controller reads
        /// "user" before anyone has logged in.
        /// </summary>
        private class Session : HttpSessionStateBase
        {
            private readonly System.Collections.Generic.Dictionary<string, object> _values = new System.Collections.Generic.Dictionary<string, object>();
            public override object this[string name]
            {
                get { object value; _values.TryGetValue(name, out value); return value; }
                set { _values[name] = value; }
            }
        }

        /// <summary>
        /// Only Session is overridden; any other member of HttpContextBase the controllers touch
        /// will throw NotImplementedException.
        /// </summary>
        private class Http : HttpContextBase
        {
            private readonly Session _session = new Session();
            public override HttpSessionStateBase Session { get { return _session; } }
        }

        private static T InSession<T>(T controller, Http http) where T : Controller
        {
            // Attaching this context makes the controller's Session resolve to the fake session of
            // the Http object passed in.
            controller.ControllerContext = new ControllerContext(http, new System.Web.Routing.RouteData(), controller);
            return controller;
        }

        private static AdminController AsAdmin(AdminController controller)
        {
            var http = new Http();
            // Stores "admin" under "user", the same value LogIn stores for the admin in
            // Upload_is_only_for_the_admin_that_logged_in.
            http.Session["user"] = "admin";
            return InSession(controller, http);
        }

        /// <summary>
        /// Keeps the last product passed to Save; Saved staying null means nothing was saved.
        /// </summary>
        private class Products : IProduct
        {
            public product Saved;
            public void Save(product obj) { Saved = obj; }
            public void Delete(product obj) { }
            public void Update(product obj) { }
        }

        /// <summary>
        /// Serves a zero-filled file of the given length. InputStream returns a new stream on every
        /// read, so each reader starts at position 0.
        /// </summary>
        private class Upload : HttpPostedFileBase
        {
            private readonly byte[] _data;
            private readonly string _type;

            public Upload(int length, string type)
            {
                _data = new byte[length];
                _type = type;
            }

            public override int ContentLength { get { return _data.Length; } }
            public override string ContentType { get { return _type; } }
            public override string FileName { get { return "flower.jpg"; } }
            public override Stream InputStream { get { return new MemoryStream(_data); } }
        }

        /// <summary>
        /// Cases: -1 stands for no file, which becomes a null upload; 2097153 is 2 × 1024 × 1024 +
        /// 1, one byte over 2 MB; a PNG is refused because of its type.
        /// </summary>
        [Theory]
        [InlineData(-1, null, "Please select a file")]
        [InlineData(2097153, "image/jpeg", "File size must be less than 2 MB")]
        [InlineData(100, "image/png", "File type Allowed: jpeg and gif")]
        public void Upload_is_refused_without_a_file_over_2_MB_or_of_another_type(int length, string type, string error)
        {
            var products = new Products();
            var controller = AsAdmin(new AdminController(products));

            var result = controller.Admin(new product { productName = "Rose" }, length < 0 ? null : new Upload(length, type));

            Assert.IsType<ViewResult>(result);
            // The refusal is reported under the "CustomError" model-state key, with exactly one
            // message.
            Assert.Equal(error, controller.ModelState["CustomError"].Errors.Single().ErrorMessage);
            Assert.Null(products.Saved);
        }

        /// <summary>
        /// 2097152 is exactly 2 MB and is accepted, so the size limit includes its bound.
        /// </summary>
        [Theory]
        [InlineData("image/jpeg")]
        [InlineData("image/gif")]
        public void Upload_of_a_jpeg_or_gif_up_to_2_MB_is_saved(string type)
        {
            var products = new Products();

            var result = (RedirectToRouteResult)AsAdmin(new AdminController(products)).Admin(new product { productName = "Rose", productCost = 3m }, new Upload(2097152, type));

            Assert.Equal("Gallery", result.RouteValues["action"]);
            // Both the stored bytes and ImageSize take the upload's length.
            Assert.Equal(2097152, products.Saved.ImageData.Length);
            Assert.Equal(2097152, products.Saved.ImageSize);
        }

        /// <summary>
        /// Returns the fixed Result whatever credentials are passed in.
        /// </summary>
        private class Users : IUser
        {
            public string Result;
            public string LogIn(customer obj) { return Result; }
        }

        /// <summary>
        /// Cases: "admin" goes to the Admin controller, any other user goes to Main, and null gets
        /// the log-in form back.
        /// </summary>
        [Theory]
        [InlineData("admin", "Admin")]
        [InlineData("ann", "Main")]
        [InlineData(null, null)]
        public void LogIn_sends_admin_to_Admin_users_to_Main_and_others_back_to_the_form(string user, string controllerName)
        {
            var result = InSession(new LogInController(new Users { Result = user }), new Http()).LogIn(new customer());

            if (controllerName == null)
                Assert.IsType<ViewResult>(result);
            else
                Assert.Equal(controllerName, ((RedirectToRouteResult)result).RouteValues["controller"]);
        }

        [Fact]
        public void Upload_is_only_for_the_admin_that_logged_in()
        {
            var http = new Http();
            var products = new Products();
            var controller = InSession(new AdminController(products), http);

            // With nothing in the session, the admin page redirects to the LogIn controller.
            var anonymous = (RedirectToRouteResult)controller.Admin(new product { productName = "Rose" }, new Upload(100, "image/jpeg"));
            // A LogInController on the same Http stores the user in the shared session, so the
            // second call below gets through.
            InSession(new LogInController(new Users { Result = "admin" }), http).LogIn(new customer());
            var admin = (RedirectToRouteResult)controller.Admin(new product { productName = "Rose" }, new Upload(100, "image/jpeg"));

            Assert.Equal("LogIn", anonymous.RouteValues["controller"]);
            Assert.Equal("Gallery", admin.RouteValues["action"]);
            Assert.Equal("Rose", products.Saved.productName);
        }
    }
}
