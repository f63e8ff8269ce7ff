// Stand-in for the MaterialDesignThemes.Wpf library (no registry here serves it): a small working
// replacement holding only the types and members that the ObtaNix app names. The templates are in
// Themes/Generic.xaml, the brushes and styles in Themes/MaterialDesignTheme.xaml.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace MaterialDesignThemes.Wpf
{
    public enum ColorZoneMode { Standard, PrimaryMid, PrimaryDark }

    /// <summary>
    /// Content on the primary colour of its mode; Standard leaves the colours as they are.
    /// </summary>
    public class ColorZone : ContentControl
    {
        public static readonly DependencyProperty ModeProperty = DependencyProperty.Register(nameof(Mode), typeof(ColorZoneMode), typeof(ColorZone),
            new PropertyMetadata(ColorZoneMode.Standard, (d, e) =>
            {
                var zone = (ColorZone)d;
                string hue = (ColorZoneMode)e.NewValue == ColorZoneMode.PrimaryDark ? "PrimaryHueDark" : "PrimaryHueMid";
                zone.SetResourceReference(BackgroundProperty, hue + "Brush");
                zone.SetResourceReference(ForegroundProperty, hue + "ForegroundBrush");
            }));
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(ColorZone));

        static ColorZone()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ColorZone), new FrameworkPropertyMetadata(typeof(ColorZone)));
        }

        public ColorZoneMode Mode
        {
            get { return (ColorZoneMode)GetValue(ModeProperty); }
            set { SetValue(ModeProperty, value); }
        }

        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }
    }

    /// <summary>
    /// This stub only holds content and an identifier. The library's DialogHost also opens dialogs
    /// over its content, through IsOpen, DialogContent and Show.
    /// </summary>
    public class DialogHost : ContentControl
    {
        public string Identifier { get; set; }
    }

    public class DialogOpenedEventArgs : RoutedEventArgs { }

    public class DialogClosingEventArgs : RoutedEventArgs { }

    /// <summary>
    /// Shows LeftDrawerContent over its content while IsLeftDrawerOpen.
    /// </summary>
    public class DrawerHost : ContentControl
    {
        public static readonly DependencyProperty IsLeftDrawerOpenProperty = DependencyProperty.Register(nameof(IsLeftDrawerOpen), typeof(bool), typeof(DrawerHost));
        public static readonly DependencyProperty LeftDrawerContentProperty = DependencyProperty.Register(nameof(LeftDrawerContent), typeof(object), typeof(DrawerHost));

        static DrawerHost()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DrawerHost), new FrameworkPropertyMetadata(typeof(DrawerHost)));
        }

        public bool IsLeftDrawerOpen
        {
            get { return (bool)GetValue(IsLeftDrawerOpenProperty); }
            set { SetValue(IsLeftDrawerOpenProperty, value); }
        }

        public object LeftDrawerContent
        {
            get { return GetValue(LeftDrawerContentProperty); }
            set { SetValue(LeftDrawerContentProperty, value); }
        }
    }

    public enum PopupBoxPlacementMode { BottomAndAlignRightEdges, TopAndAlignCentres }

    /// <summary>
    /// A toggle that opens its content in a popup and raises Opened; a click inside the content
    /// closes it unless StaysOpen.
    /// </summary>
    public class PopupBox : ContentControl
    {
        public static readonly DependencyProperty ToggleContentProperty = DependencyProperty.Register(nameof(ToggleContent), typeof(object), typeof(PopupBox), new PropertyMetadata("⋮"));
        public static readonly DependencyProperty PlacementModeProperty = DependencyProperty.Register(nameof(PlacementMode), typeof(PopupBoxPlacementMode), typeof(PopupBox));
        public static readonly DependencyProperty StaysOpenProperty = DependencyProperty.Register(nameof(StaysOpen), typeof(bool), typeof(PopupBox));
        public static readonly DependencyProperty IsPopupOpenProperty = DependencyProperty.Register(nameof(IsPopupOpen), typeof(bool), typeof(PopupBox),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) =>
            {
                if ((bool)e.NewValue)
                    ((PopupBox)d).RaiseEvent(new RoutedEventArgs(OpenedEvent, d));
            }));
        public static readonly RoutedEvent OpenedEvent = EventManager.RegisterRoutedEvent(nameof(Opened), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PopupBox));

        static PopupBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PopupBox), new FrameworkPropertyMetadata(typeof(PopupBox)));
        }

        public PopupBox()
        {
            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((s, e) =>
            {
                if (!StaysOpen && !(e.OriginalSource is ToggleButton))
                    IsPopupOpen = false;
            }));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            var popup = GetTemplateChild("PART_Popup") as Popup;
            if (popup != null)
                popup.Placement = PlacementMode == PopupBoxPlacementMode.TopAndAlignCentres ? System.Windows.Controls.Primitives.PlacementMode.Top : System.Windows.Controls.Primitives.PlacementMode.Bottom;
        }

        public event RoutedEventHandler Opened
        {
            add { AddHandler(OpenedEvent, value); }
            remove { RemoveHandler(OpenedEvent, value); }
        }

        public object ToggleContent
        {
            get { return GetValue(ToggleContentProperty); }
            set { SetValue(ToggleContentProperty, value); }
        }

        public PopupBoxPlacementMode PlacementMode
        {
            get { return (PopupBoxPlacementMode)GetValue(PlacementModeProperty); }
            set { SetValue(PlacementModeProperty, value); }
        }

        public bool StaysOpen
        {
            get { return (bool)GetValue(StaysOpenProperty); }
            set { SetValue(StaysOpenProperty, value); }
        }

        public bool IsPopupOpen
        {
            get { return (bool)GetValue(IsPopupOpenProperty); }
            set { SetValue(IsPopupOpenProperty, value); }
        }
    }

    public enum PackIconKind
    {
        Application, Calendar, ChevronLeft, ChevronRight, Circle, Clock, Close, FastForward, HeartOutline,
        InformationOutline, Key, Magnify, Minus, Pause, Play, Plus, Rewind, Settings, Stop, VolumeHigh
    }

    /// <summary>
    /// An icon drawn as a text glyph, or the kind's name where no glyph is set.
    /// </summary>
    public class PackIcon : TextBlock
    {
        /// <summary>
        /// This stub draws icons as text characters, and a kind with no glyph shows its name. The
        /// library's PackIcon draws vector paths instead.
        /// </summary>
        private static readonly Dictionary<PackIconKind, string> Glyphs = new Dictionary<PackIconKind, string>
        {
            { PackIconKind.ChevronLeft, "‹" }, { PackIconKind.ChevronRight, "›" }, { PackIconKind.Circle, "●" },
            { PackIconKind.Close, "✕" }, { PackIconKind.FastForward, "⏩" }, { PackIconKind.Minus, "−" },
            { PackIconKind.Pause, "⏸" }, { PackIconKind.Play, "▶" }, { PackIconKind.Plus, "+" },
            { PackIconKind.Rewind, "⏪" }, { PackIconKind.Stop, "■" }, { PackIconKind.HeartOutline, "♡" },
            { PackIconKind.Clock, "◷" }, { PackIconKind.Magnify, "⌕" }, { PackIconKind.VolumeHigh, "♪" }
        };

        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new PropertyMetadata(PackIconKind.Application, (d, e) => ((PackIcon)d).ShowKind()));

        public PackIcon()
        {
            ShowKind();
        }

        public PackIconKind Kind
        {
            get { return (PackIconKind)GetValue(KindProperty); }
            set { SetValue(KindProperty, value); }
        }

        private void ShowKind()
        {
            string glyph;
            Text = Glyphs.TryGetValue(Kind, out glyph) ? glyph : Kind.ToString();
        }
    }

    /// <summary>
    /// In the library, a hint is drawn inside text fields as a placeholder or floating label. This
    /// stub only turns it into a tool tip.
    /// </summary>
    public static class HintAssist
    {
        /// <summary>
        /// The hint is shown as the element's tool tip.
        /// </summary>
        public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached("Hint", typeof(object), typeof(HintAssist),
            new PropertyMetadata(null, (d, e) => ((FrameworkElement)d).ToolTip = e.NewValue));

        public static object GetHint(DependencyObject element) { return element.GetValue(HintProperty); }

        public static void SetHint(DependencyObject element, object value) { element.SetValue(HintProperty, value); }
    }

    public enum ShadowDepth { Depth0, Depth2 }

    public static class ShadowAssist
    {
        public static readonly DependencyProperty ShadowDepthProperty = DependencyProperty.RegisterAttached("ShadowDepth", typeof(ShadowDepth), typeof(ShadowAssist),
            new PropertyMetadata(ShadowDepth.Depth0, (d, e) => ((UIElement)d).Effect = (ShadowDepth)e.NewValue == ShadowDepth.Depth0 ? null
                : new DropShadowEffect() { ShadowDepth = 2, BlurRadius = 6, Opacity = 0.4, Direction = 270 }));

        public static ShadowDepth GetShadowDepth(DependencyObject element) { return (ShadowDepth)element.GetValue(ShadowDepthProperty); }

        public static void SetShadowDepth(DependencyObject element, ShadowDepth value) { element.SetValue(ShadowDepthProperty, value); }
    }

    /// <summary>
    /// Switches the application's base brushes between the light and the dark theme.
    /// </summary>
    public class PaletteHelper
    {
        public void SetLightDark(bool isDark)
        {
            var resources = Application.Current.Resources;
            resources["MaterialDesignPaper"] = new SolidColorBrush(isDark ? Color.FromRgb(0x30, 0x30, 0x30) : Color.FromRgb(0xFA, 0xFA, 0xFA));
            resources["MaterialDesignToolBarBackground"] = new SolidColorBrush(isDark ? Color.FromRgb(0x21, 0x21, 0x21) : Color.FromRgb(0xF5, 0xF5, 0xF5));
            resources["MaterialDesignBody"] = new SolidColorBrush(isDark ? Colors.White : Color.FromArgb(0xDD, 0, 0, 0));
        }
    }
}
