using System;
using System.Collections.Generic;
using Sofa.Core.Localization;
using Sofa.Core.UI;

namespace Sofa.Core.Licensing
{
    public enum LicenseState
    {
        None = 0,
        TrialActive,
        Active,
    }

    /// <summary>
    /// The license of this computer: its state, the products it enables and the features it includes.
    /// No license is installed with this build (no key, no trial), so the state is <see cref="LicenseState.None"/>
    /// and every product and feature reports as not enabled.
    /// </summary>
    public sealed class LicenseManager
    {
        private readonly HashSet<string> _products = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _features = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public LicenseManager()
        {
            State = LicenseState.None;
        }

        public LicenseState State { get; private set; }

        private bool Valid => State == LicenseState.Active || State == LicenseState.TrialActive;

        public bool IsEnabled(string productCode) => Valid && productCode != null && _products.Contains(productCode);

        public bool HasFeature(string feature) => Valid && feature != null && _features.Contains(feature);
    }

    /// <summary>The check in front of every licensed command.</summary>
    public static class LicenseGate
    {
        /// <summary>True when the license enables the product (and the feature, when one is named); otherwise tells
        /// the user and returns false.</summary>
        public static bool Require(LicenseManager lic, string productCode, string feature)
        {
            bool product = lic != null && lic.IsEnabled(productCode);
            if (product && (feature == null || lic.HasFeature(feature))) return true;
            string title = Sofa.Core.Catalog.ProductCatalog.Instance.GetProduct(productCode)?.Name ?? productCode;
            Msg.Warn(L.F("License.Gate.NotIncluded", product ? title + " " + feature : title));
            return false;
        }
    }
}
