/*
 * Overwrites brush resources in a dictionary with fixed light colours whenever Revit's UI theme is
 * not Dark. Under Dark nothing is touched, so the dictionary keeps whatever values it already
 * holds.
 */
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace ObveRa.Common.Utils
{
    public static class Theme
    {
        public static void ApplyDarkLightMode(ResourceDictionary resourceDictionary)
        {
            UITheme currentTheme = UIThemeManager.CurrentTheme;
            if (currentTheme != UITheme.Dark)
            { ApplyLightMode(resourceDictionary); }
        }

        private static void ApplyLightMode(ResourceDictionary resourceDictionary)
        {
            Dictionary<string, string> lightModeValues = new Dictionary<string, string>
        {
            { "BackgroundColor", "#ffffff" },
            { "SecondaryBackgroundColor", "#ffffff" },
            { "TerciaryBackgroundColor", "#ffffff" },
            { "DimmedBackgroundColor", "#ffffff" },
            { "FourthBackgroundColor", "#ffffff" },
            { "ForegroundDark", "#ffffff" },
            { "GreenColour", "#067a4f" },
            { "Foreground", "#000000" },
            { "RedColour", "#c73a3a" },
            { "SecondaryRedColour", "#ffffff" },
            { "HoverGray", "#636871" },
            { "HighlightColor", "#9fa0a1" },
            { "DarkerHighlight", "#9fa0a1" },
            { "GrayDaldavelLogo", "#f7f8fa" }
        };

            foreach (var lightModeValue in lightModeValues)
            {
                // Assigning by key replaces an existing entry or adds a new one, each time with a
                // new brush. Elements using DynamicResource pick up the change, while
                // StaticResource lookups that have already resolved keep the old brush.
                // ConvertFromString throws on a malformed colour string.
                resourceDictionary[lightModeValue.Key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(lightModeValue.Value));
            }
        }
    }
}
