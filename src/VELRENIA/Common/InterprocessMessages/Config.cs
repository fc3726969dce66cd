using System;

namespace VELRENIA.Common.InterprocessMessages
{

    /// <summary>
    /// Message sent to the manager to save a new config in cache
    /// </summary>
    [Serializable]
    public class Config
    {
        public readonly string Brand;
        public readonly string BrandIcon;

        public Config(string brand, string brandIcon)
        {
            Brand = brand;
            BrandIcon = brandIcon;
        }
    }
}
