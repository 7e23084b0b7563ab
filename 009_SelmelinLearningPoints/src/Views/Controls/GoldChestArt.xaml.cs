namespace Selmelin.Learning.Points.Views.Controls;

using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Interaction logic for GoldChestArt.xaml
/// </summary>
public partial class GoldChestArt : UserControl
{
    /// <summary>
    /// Identifies the <see cref="CoinContent"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty CoinContentProperty = DependencyProperty.Register("CoinContent", typeof(object), typeof(GoldChestArt));

    /// <summary>
    /// Initializes a new instance of the <see cref="GoldChestArt"/> class.
    /// </summary>
    public GoldChestArt()
    {
        // Builds ChestBack and ChestFront from the XAML; ChestFront comes later in the Grid, so it
        // draws above ChestBack.
        this.InitializeComponent();
    }

    /// <summary>
    /// Gets or sets the content to be displayed inside the coins.
    /// </summary>
    public object CoinContent
    {
        get
        {
            // Returns null until set, because the property is registered without metadata or a
            // default value.
            return this.GetValue(CoinContentProperty);
        }

        set
        {
            // Keep this a bare SetValue, since XAML and bindings set the property directly and
            // skip this wrapper.
            this.SetValue(CoinContentProperty, value);
        }
    }
}
