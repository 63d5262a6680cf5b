/*
 * Defines a check box user control whose appearance and state are set through dependency
 * properties. These cover the check state, the label text with its size, weight, margin, wrapping
 * and brush, and a fill and a border brush for each of the normal, lighter and disabled sets in
 * both checked and unchecked states. A glyph brush and a check alignment complete the set. The
 * constructor makes the inner Check element's DataContext the control itself, so bindings set in
 * the XAML on Check and its children resolve against these properties. Each brush default is
 * looked up once, when the static fields are initialized, from the resources under "AppCheckBox"
 * and the property name.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Garleria.WPF.Model;
using Garleria.WPF.Util;

namespace Garleria.WPF
{
    /// <summary>
    /// Interaction logic for AppCheckBox.xaml
    /// </summary>
    public partial class AppCheckBox : UserControl
    {
        public AppCheckBox()
        {
            InitializeComponent();
            // DataContext goes on Check rather than on the control, so a DataContext inherited by
            // AppCheckBox from its parent still applies to bindings placed on the control from
            // outside.
            Check.DataContext = this;
        }

        /// <summary>
        /// Nullable so a third, indeterminate state can be held; the default is false. The
        /// registration uses plain PropertyMetadata, so a binding on it is one-way unless the
        /// binding sets Mode=TwoWay.
        /// </summary>
        public bool? IsChecked
        {
            get { return (bool?)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        /// <summary>
        /// Like every property here, the registered name must match the CLR wrapper. The wrappers
        /// only call GetValue and SetValue because XAML and bindings set values through the
        /// dependency property and bypass the wrapper.
        /// </summary>
        public static readonly DependencyProperty IsCheckedProperty =
                    DependencyProperty.Register("IsChecked", typeof(bool?), typeof(AppCheckBox), new PropertyMetadata(false));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Null by default, so the label is empty until set.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
                    DependencyProperty.Register("Text", typeof(string), typeof(AppCheckBox), new PropertyMetadata(null));

        public double TextSize
        {
            get { return (double)GetValue(TextSizeProperty); }
            set { SetValue(TextSizeProperty, value); }
        }

        /// <summary>
        /// The default must be a double literal (12d): registration checks the default against the
        /// property type, and an int would fail.
        /// </summary>
        public static readonly DependencyProperty TextSizeProperty =
                    DependencyProperty.Register("TextSize", typeof(double), typeof(AppCheckBox), new PropertyMetadata(12d));

        public FontWeight TextWeight
        {
            get { return (FontWeight)GetValue(TextWeightProperty); }
            set { SetValue(TextWeightProperty, value); }
        }

        public static readonly DependencyProperty TextWeightProperty =
                    DependencyProperty.Register("TextWeight", typeof(FontWeight), typeof(AppCheckBox), new PropertyMetadata(FontWeights.Normal));

        public Thickness TextMargin
        {
            get { return (Thickness)GetValue(TextMarginProperty); }
            set { SetValue(TextMarginProperty, value); }
        }

        /// <summary>
        /// Thickness(4, 0, 0, 0) gives 4 units on the left side only and no margin on the other
        /// sides.
        /// </summary>
        public static readonly DependencyProperty TextMarginProperty =
                    DependencyProperty.Register("TextMargin", typeof(Thickness), typeof(AppCheckBox), new PropertyMetadata(new Thickness(4, 0, 0, 0)));

        public Brush TextBrush
        {
            get { return (Brush)GetValue(TextBrushProperty); }
            set { SetValue(TextBrushProperty, value); }
        }

        /// <summary>
        /// The default Brush object lives in the metadata, so every AppCheckBox that does not set
        /// TextBrush shares that one instance.
        /// </summary>
        public static readonly DependencyProperty TextBrushProperty =
                    DependencyProperty.Register("TextBrush", typeof(Brush), typeof(AppCheckBox),
                    new PropertyMetadata(ResourceHelper.GetDictionaryDefined<Brush>("AppCheckBox", "TextBrush")));

        public Brush NormalUncheckedBrush
        {
            get { return (Brush)GetValue(NormalUncheckedBrushProperty); }
            set { SetValue(NormalUncheckedBrushProperty, value); }
        }

        /// <summary>
        /// Normal, Lighter and Disabled each get four brushes, fill and border for unchecked and
        /// checked, all following the same pattern of a wrapper plus a registration whose default
        /// comes from the dictionary.
        /// </summary>
        public static readonly DependencyProperty NormalUncheckedBrushProperty =
                    DependencyProperty.Register("NormalUncheckedBrush", typeof(Brush), typeof(AppCheckBox),
                    new PropertyMetadata(ResourceHelper.GetDictionaryDefined<Brush>("AppCheckBox", "NormalUncheckedBrush")));

        public Brush NormalCheckedBrush
        {
            get { return (Brush)GetValue(NormalCheckedBrushProperty); }
            set { SetValue(NormalCheckedBrushProperty, value); }
        }

        public static readonly DependencyProperty NormalCheckedBrushProperty =
                    DependencyProperty.Register("NormalCheckedBrush", typeof(Brush), typeof(AppCheckBox),
                    new PropertyMetadata(ResourceHelper.GetDictionaryDefined<Brush>("AppCheckBox", "NormalCheckedBrush")));

        public Brush NormalBorderUncheckedBrush
        {
            get { return (Brush)GetValue(NormalBorderUncheckedBrushProperty); }
            set { SetValue(NormalBorderUncheckedBrushProperty, value); }
        }

        /// <summary>
        /// Border defaults are shared the same way as the fills; a value set on one instance
        /// replaces the brush for that instance only.
        /// </summary>
        public static readonly DependencyProperty NormalBorderUncheckedBrushProperty =
                    DependencyProperty.Register("NormalBorderUncheckedBrush", typeof(Brush), typeof(AppCheckBox),
                    new PropertyMetadata(ResourceHelper.GetDictionaryDefined<Brush>("AppCheckBox", "NormalBorderUncheckedBrush")));

        public Brush NormalBorderCheckedBrush
        {
            get { return (Brush)GetValue(NormalBorderCheckedBrushProperty); }
            set { SetValue(NormalBorderCheckedBrushProperty, value); }
        }

        public static readonly DependencyProperty NormalBorderCheckedBrushProperty =
                    DependencyProperty.Register("NormalBorderCheckedBrush", typeof(Brush), typeof(AppCheckBox),
                    new PropertyMetadata(ResourceHelper.GetDictionaryDefined<Brush>("AppCheckBox", "NormalBorderCheckedBrush")));

        public Brush LighterUncheckedBrush
        {
            get { return (Brush)GetValue(LighterUncheckedBrushProperty); }
            set { SetValue(LighterUncheckedBrushProperty, value); }
        }

        /// <summary>
        /// The Lighter set has its own dictionary keys, so its defaults can differ from the Normal
        /// ones without any change to this class.
        /// </summary>
        public static readonly DependencyProperty LighterUncheckedBrushProperty =
                    DependencyProperty.Register("LighterUncheckedBrush", typeof(Brush), typeof(AppCheckBox),
                    new PropertyMetadata(ResourceHelper.GetDictionaryDefined<Brush>("AppCheckBox", "LighterUncheckedBrush")));

        public Brush LighterCheckedBrush
        {
            get { return (Brush)GetValue(LighterCheckedBrushProperty); }
            set { SetValue(LighterCheckedBrushProperty, value); }
        }

        public static readonly DependencyProperty LighterCheckedBrushProperty =
                    DependencyProperty.Register("LighterCheckedBrush", typeof(Brush), typeof(AppCheckBox),
                    new PropertyMetadata(ResourceHelper.GetDictionaryDefined<Brush>("AppCheckBox", "LighterCheckedBrush")));

        public Brush LighterBorderUncheckedBrush
        {
            get { return (Brush)GetValue(LighterBorderUncheckedBrushProperty); }
            set { SetValue(LighterBorderUncheckedBrushProperty, value); }
        }

        public static readonly DependencyProperty LighterBorderUncheckedBrushProperty =
                    DependencyProperty.Register("LighterBorderUncheckedBrush", typeof(Brush), typeof(AppCheckBox),
                    new PropertyMetadata(ResourceHelper.GetDictionaryDefined<Brush>("AppCheckBox", "LighterBorderUncheckedBrush")));

        public Brush LighterBorderCheckedBrush
        {
            get { return (Brush)GetValue(LighterBorderCheckedBrushProperty); }
            set { SetValue(LighterBorderCheckedBrushProperty, value); }
        }

        public static readonly DependencyProperty LighterBorderCheckedBrushProperty =
                    DependencyProperty.Register("LighterBorderCheckedBrush", typeof(Brush), typeof(AppCheckBox),
                    new PropertyMetadata(ResourceHelper.GetDictionaryDefined<Brush>("AppCheckBox", "LighterBorderCheckedBrush")));

        public Brush DisabledUncheckedBrush
        {
            get { return (Brush)GetValue(DisabledUncheckedBrushProperty); }
            set { SetValue(DisabledUncheckedBrushProperty, value); }
        }

        /// <summary>
        /// The Disabled brushes are only stored values here; nothing in this class reads IsEnabled
        /// or switches between the brush sets.
        /// </summary>
        public static readonly DependencyProperty DisabledUncheckedBrushProperty =
                    DependencyProperty.Register("DisabledUncheckedBrush", typeof(Brush), typeof(AppCheckBox),
                    new PropertyMetadata(ResourceHelper.GetDictionaryDefined<Brush>("AppCheckBox", "DisabledUncheckedBrush")));

        public Brush DisabledCheckedBrush
        {
            get { return (Brush)GetValue(DisabledCheckedBrushProperty); }
            set { SetValue(DisabledCheckedBrushProperty, value); }
        }

        public static readonly DependencyProperty DisabledCheckedBrushProperty =
                    DependencyProperty.Register("DisabledCheckedBrush", typeof(Brush), typeof(AppCheckBox),
                    new PropertyMetadata(ResourceHelper.GetDictionaryDefined<Brush>("AppCheckBox", "DisabledCheckedBrush")));

        public Brush DisabledBorderUncheckedBrush
        {
            get { return (Brush)GetValue(DisabledBorderUncheckedBrushProperty); }
            set { SetValue(DisabledBorderUncheckedBrushProperty, value); }
        }

        public static readonly DependencyProperty DisabledBorderUncheckedBrushProperty =
                    DependencyProperty.Register("DisabledBorderUncheckedBrush", typeof(Brush), typeof(AppCheckBox),
                    new PropertyMetadata(ResourceHelper.GetDictionaryDefined<Brush>("AppCheckBox", "DisabledBorderUncheckedBrush")));

        public Brush DisabledBorderCheckedBrush
        {
            get { return (Brush)GetValue(DisabledBorderCheckedBrushProperty); }
            set { SetValue(DisabledBorderCheckedBrushProperty, value); }
        }

        public static readonly DependencyProperty DisabledBorderCheckedBrushProperty =
                    DependencyProperty.Register("DisabledBorderCheckedBrush", typeof(Brush), typeof(AppCheckBox),
                    new PropertyMetadata(ResourceHelper.GetDictionaryDefined<Brush>("AppCheckBox", "DisabledBorderCheckedBrush")));

        public Brush GlyphBrush
        {
            get { return (Brush)GetValue(GlyphBrushProperty); }
            set { SetValue(GlyphBrushProperty, value); }
        }

        /// <summary>
        /// Looked up under "GlyphBrush" in the "AppCheckBox" resources, like the other brushes.
        /// </summary>
        public static readonly DependencyProperty GlyphBrushProperty =
                    DependencyProperty.Register("GlyphBrush", typeof(Brush), typeof(AppCheckBox),
                    new PropertyMetadata(ResourceHelper.GetDictionaryDefined<Brush>("AppCheckBox", "GlyphBrush")));

        public TextWrapping TextWrapping
        {
            get { return (TextWrapping)GetValue(TextWrappingProperty); }
            set { SetValue(TextWrappingProperty, value); }
        }

        /// <summary>
        /// Defaults to NoWrap.
        /// </summary>
        public static readonly DependencyProperty TextWrappingProperty =
                    DependencyProperty.Register("TextWrapping", typeof(TextWrapping), typeof(AppCheckBox), new PropertyMetadata(TextWrapping.NoWrap));

        /// <summary>
        /// The property has the same name as its type, which C# allows; in the getter's cast the
        /// name resolves to the enum type.
        /// </summary>
        public CheckAlignment CheckAlignment
        {
            get { return (CheckAlignment)GetValue(CheckAlignmentProperty); }
            set { SetValue(CheckAlignmentProperty, value); }
        }

        /// <summary>
        /// Defaults to CheckAlignment.Left.
        /// </summary>
        public static readonly DependencyProperty CheckAlignmentProperty =
                    DependencyProperty.Register("CheckAlignment", typeof(CheckAlignment), typeof(AppCheckBox), new PropertyMetadata(CheckAlignment.Left));
    }
}
