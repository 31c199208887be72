/*
 * Shared constants, plus a test mode switched on by an environment variable.
 */
namespace Voidmotion
{
    public static class About
    {
        public const string Version = "1.0";
        public const string Name = "VOIDMOTION";
        public const string Studio = "TALVIRO Studio";
        public const string Link = "https://x.com/neblisstudio";

        // Setting VOIDMOTION_TEST redirects the registry paths and shortcut folders,
        // so the tests never touch a real install.
        public static string Test
        {
            get
            {
                string t = System.Environment.GetEnvironmentVariable("VOIDMOTION_TEST");
                // An empty variable counts as unset.
                return string.IsNullOrEmpty(t) ? null : t;
            }
        }

        public static string Registry(string key)
        {
            // The given key is nested under a test key, so a real install's entry stays untouched.
            return Test == null ? key : @"Software\VoidmotionTest\" + key;
        }
    }
}
