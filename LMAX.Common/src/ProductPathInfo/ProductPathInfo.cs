namespace ProductPathInfo
{
    /// <summary>
    /// where the maker's products keep their settings
    /// </summary>
    public static class ProductPathInfo
    {
        public static string RegisterPath { get { return @"Software\IxteTo"; } }
    }
}
