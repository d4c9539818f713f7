using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Win32;

namespace SEOTool.Services
{
    /// <summary>
    /// Applies Light or Dark theme by replacing DynamicResource colour brushes
    /// at runtime. All XAML controls that reference {DynamicResource XxxBrush}
    /// update instantly when these values change — no XAML edits needed.
    /// </summary>
    public static class ThemeService
    {
        /// <summary>
        /// Defaults to light until Initialize or SetTheme runs. Only SetTheme changes it.
        /// </summary>
        public static bool IsDarkTheme { get; private set; } = false;

        /// <summary>
        /// Raised last in SetTheme, after the choice is saved, with the new dark flag. It is raised
        /// even when no WPF Application exists and no resources were touched.
        /// </summary>
        public static event Action<bool>? ThemeChanged;

        /// <summary>
        /// SetTheme always saves, so applying the loaded choice also writes it back unchanged.
        /// </summary>
        public static void Initialize()
        {
            var settings = AppSettingsService.LoadTheme();
            SetTheme(settings);
        }

        public static void ToggleTheme()
        {
            SetTheme(!IsDarkTheme);
        }

        /// <summary>
        /// There is no same-value check: calling this with the current theme rebuilds every brush,
        /// saves again and raises ThemeChanged again.
        /// </summary>
        public static void SetTheme(bool dark)
        {
            IsDarkTheme = dark;

            // Without a running Application, only the flag, the save and the event happen. S reads
            // Application.Current without a null check, so it must only be called inside this
            // branch.
            var app = Application.Current;
            if (app != null)
            {
                // Both branches must set the same keys. A key set in only one branch keeps the
                // other theme's value after a switch.
                if (dark)
                {
                    // Dark_Base Gradient
                    S("BgBase",       "#0B1120"); // Main app background Military Grey-Blue
                    S("BgSurface",    "#111827"); // Secondary panels / Graphite
                    S("BgCard",       "#1E293B"); // Soft card panels / Steel Slate
                    S("BgInput",      "#0F172A"); // Text input fields
                    S("BgAlt",        "#1E293B"); // Alternating table rows
                    S("Border1",      "#334155"); // Primary subtle border
                    S("Border2",      "#475569"); // Active / highlighted border

                    // Dark_Typography Levels
                    S("TextHigh",     "#FFFFFF"); // Primary headings, active values
                    S("TextMid",      "#E2E8F0"); // Soft Gray body copy
                    S("TextLow",      "#CBD5E1"); // Secondary captions / labels
                    S("TextMuted",    "#94A3B8"); // Subtle metadata hints
                    S("TextButton",   "#FFFFFF"); // Readable text inside blue primary buttons

                    // Dark_Premium Brush Gradients
                    S("HeaderGradStart", "#0F172A");
                    S("HeaderGradMid",   "#1E293B");
                    S("HeaderGradEnd",   "#2563EB");
                    S("DataGridSelected", "#1E3A8A");    // Soft Cobalt Blue (highlighted row)
                    S("DataGridSelectedText", "#FFFFFF"); // Crisp white text on selected row
                    S("TabPanelBg",    "#111827");       // Secondary panels / Graphite for tab charts
                    S("GreenBg",      "#052E16"); // Success / passing badge
                    S("RedBg",        "#450A0A"); // Error / critical badge
                    S("YellowBg",     "#451A03"); // Warning / alert badge
                    S("BlueBg",       "#172554"); // Accent / info badge

                    S("AccentBlue",   "#60A5FA"); // Rich Royal Blue (UI Branding)
                    S("AccentCyan",   "#38BDF8"); // Cerulean (Actions/Links)
                    S("AccentPurp",   "#A5B4FC"); // Soft Periwinkle (Schema/Code)
                    S("AccentRed",    "#F87171"); // Professional Soft Red (Critical)
                    S("AccentAmber",  "#FBBF24"); // Polished Amber (Warnings)
                    S("AccentGreen",  "#4ADE80"); // Emerald Green (Success)

                    // Base global colors for standard windows/cards
                    S("Red",          "#F87171");
                    S("Amber",        "#FBBF24");
                    S("Green",        "#4ADE80");
                    S("Blue",         "#60A5FA");
                    S("CardBackground","#1E293B");
                    S("BorderLight",  "#334155");
                    S("SurfaceDark",  "#0F172A");
                }
                else
                {
                    // Light_Base Gradient
                    S("BgBase",       "#F5F7FA"); // Cool Light Gray background
                    S("BgSurface",    "#FFFFFF"); // Pure White panels / tables
                    S("BgCard",       "#FFFFFF"); // Clean white cards
                    S("BgInput",      "#FFFFFF"); // Input fields
                    S("BgAlt",        "#F0F3F8"); // Slight cool grey table rows
                    S("Border1",      "#E2E8F0"); // Clean light border
                    S("Border2",      "#CBD5E1"); // Active / highlighted border

                    // Light_Typography Levels
                    S("TextHigh",     "#0F172A"); // Deep Charcoal heading
                    S("TextMid",      "#334155"); // Readable Slate grey text
                    S("TextLow",      "#64748B"); // Muted metadata / caption
                    S("TextMuted",    "#64748B"); // Metadata hints
                    S("TextButton",   "#FFFFFF"); // White text on primary buttons

                    // Light_Premium Brush Gradients
                    S("HeaderGradStart", "#1D4ED8");
                    S("HeaderGradMid",   "#2563EB");
                    S("HeaderGradEnd",   "#3B82F6");
                    S("DataGridSelected", "#DBEAFE");      // Soft light blue (highlighted row)
                    S("DataGridSelectedText", "#1E40AF");  // Deep contrast blue text
                    S("TabPanelBg",    "#FFFFFF");         // Pure White background content containers
                    S("GreenBg",      "#DCFCE7");   // Success / passing badge
                    S("RedBg",        "#FEE2E2");   // Error / critical badge
                    S("YellowBg",     "#FEF3C7");   // Warning / alert badge
                    S("BlueBg",       "#DBEAFE");   // Accent / info badge

                    S("AccentBlue",   "#2563EB"); // Royal Blue (Deep profile)
                    S("AccentCyan",   "#0284C7"); // Ocean Cyan
                    S("AccentPurp",   "#7C3AED"); // Violet Purple
                    S("AccentRed",    "#DC2626"); // Professional Crimson Red
                    S("AccentAmber",  "#D97706"); // Deep Gold Amber
                    S("AccentGreen",  "#16A34A"); // Emerald Green

                    // Base global colors for standard windows/cards
                    S("Red",          "#DC2626");
                    S("Amber",        "#D97706");
                    S("Green",        "#16A34A");
                    S("Blue",         "#2563EB");
                    S("CardBackground","#FFFFFF");
                    S("BorderLight",  "#E2E8F0");
                    S("SurfaceDark",  "#F0F3F8");
                }

                // Update specific gradient brushes used explicitly in XAML (header and buttons)
                var headerGradBrush = new LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(1, 1) };

                headerGradBrush.GradientStops = new GradientStopCollection
                {
                    new GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(dark ? "#0F172A" : "#1D4ED8"), 0),
                    new GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(dark ? "#1E293B" : "#2563EB"), 0.5),
                    new GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(dark ? "#2563EB" : "#3B82F6"), 1)
                };
                // The brush is frozen and then stored under the key. Replacing the entry is what
                // makes DynamicResource references pick up the new brush.
                headerGradBrush.Freeze();
                app.Resources["HeaderGradBrush"] = headerGradBrush;

                // Primary button gradient
                var primaryBtnGrad = new LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(1, 0) };
                primaryBtnGrad.GradientStops = new GradientStopCollection
                {
                    new GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(dark ? "#1E293B" : "#2563EB"), 0),
                    new GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(dark ? "#2563EB" : "#3B82F6"), 1)
                };
                primaryBtnGrad.Freeze();
                app.Resources["PrimaryButtonBrush"] = primaryBtnGrad;

                // The end stop is the same in both themes, so only the start colour follows the
                // theme.
                var accentBtnGrad = new LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(1, 0) };
                accentBtnGrad.GradientStops = new GradientStopCollection
                {
                    new GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(dark ? "#1E293B" : "#2563EB"), 0),
                    new GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(dark ? "#0EA5E9" : "#0EA5E9"), 1)
                };
                accentBtnGrad.Freeze();
                app.Resources["AccentButtonBrush"] = accentBtnGrad;

                // Explicitly refresh and re-render active window visual elements
                foreach (Window win in app.Windows)
                {
                    try
                    {
                        win.InvalidateVisual();
                    }
                    catch { }
                }
            }

            // Saving happens after the resources are replaced.
            AppSettingsService.SaveTheme(dark);
            ThemeChanged?.Invoke(dark);
        }

        public static void RestartApp()
        {
        }

        /// <summary>
        /// Sets two entries per call. For example, S("BgBase", "#0B1120") writes the frozen brush
        /// under "BgBase" and the Color under "BgBaseColor". A hex string ColorConverter cannot
        /// parse throws here and aborts the rest of SetTheme.
        /// </summary>
        private static void S(string key, string hex)
        {
            var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            var app = Application.Current;
            // Update both the brush AND the raw Color so that GradientStop bindings
            // (which bind to "[Brush]Color" keys) also refresh immediately.
            app.Resources[key] = brush;
            app.Resources[key + "Color"] = color;
        }
    }
}
