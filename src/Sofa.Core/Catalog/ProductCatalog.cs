using System;
using System.Collections.Generic;
using System.Linq;

namespace Sofa.Core.Catalog
{
    /// <summary>A product of the suite: license code and display name.</summary>
    public sealed class ProductInfo
    {
        public ProductInfo(string code, string name) { Code = code; Name = name; }
        public string Code { get; }
        public string Name { get; }
    }

    /// <summary>The products of SW+ by license code.</summary>
    public sealed class ProductCatalog
    {
        public static ProductCatalog Instance { get; } = new ProductCatalog();

        private ProductCatalog()
        {
            Products = new[]
            {
                new ProductInfo("PROPSTUDIO", "PropertyStudio"),
                new ProductInfo("BOMCRAFT", "BomCraft"),
                new ProductInfo("SHEETPRO", "SheetPro"),
                new ProductInfo("DRAWPRESS", "DrawPress"),
                new ProductInfo("DESIGNCHECK", "DesignCheck"),
                new ProductInfo("PACKFLOW", "PackFlow"),
                new ProductInfo("WORKTOOLS", "WorkTools"),
            };
        }

        public IReadOnlyList<ProductInfo> Products { get; }

        /// <summary>The product with this code, or null when the code is unknown.</summary>
        public ProductInfo GetProduct(string code)
            => Products.FirstOrDefault(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase));
    }
}
