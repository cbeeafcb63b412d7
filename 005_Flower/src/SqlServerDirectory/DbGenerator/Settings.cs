/*
 * Options passed to every generator: entry ids start at 1 with step 1, and the admin defaults to
 * empty.
 */
namespace Flower.SqlServerDirectory.DbGenerator
{
    class Settings
    {
        public int EntryIdStart { get; set; }
        public int EntryIdStep { get; set; }

        public string DefaultAdmin { get; set; }

        public Settings()
        {
            EntryIdStart = 1;
            EntryIdStep = 1;
            DefaultAdmin = string.Empty;
        }
    }
}
