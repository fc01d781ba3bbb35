namespace BrandInfoManaged
{
    /// <summary>
    /// Brand information shown by the product's tools.
    /// </summary>
    public static class Class
    {
        /// <summary>
        /// The version shown in banners: this assembly's version.
        /// </summary>
        public static string VersionUIString
        {
            get { return typeof(Class).Assembly.GetName().Version.ToString(); }
        }
    }

    public static class Resource1
    {
        public static string ProductName
        {
            get { return "PROXY Pro"; }
        }
    }
}
