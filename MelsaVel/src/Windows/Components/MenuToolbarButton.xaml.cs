/*
 * Turns a click on its inner button into a bubbling OnClicked routed event and exposes an Image
 * through the Icon dependency property.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelsaVel.Source.Windows.Components
{
    /// <summary>
    /// Interaction logic for MenuToolbarButton.xaml
    /// </summary>
    public partial class MenuToolbarButton : UserControl
    {
        /// <summary>
        /// Bubble routing lets an ancestor element handle OnClicked for every toolbar button below
        /// it with one handler.
        /// </summary>
        public static readonly RoutedEvent OnClickedProperty = EventManager.RegisterRoutedEvent("OnClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MenuToolbarButton));

        public event RoutedEventHandler OnClicked
        {
            add { AddHandler(OnClickedProperty, value); }
            remove { RemoveHandler(OnClickedProperty, value); }
        }

        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon), typeof(Image), typeof(MenuToolbarButton), new PropertyMetadata(null));

        public Image Icon
        {
            get => (Image)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public MenuToolbarButton()
        {
            InitializeComponent();
        }

        private void ButtonClicked(object sender, RoutedEventArgs e)
        {
            // The raised event carries this control as its source, not the inner button that was
            // clicked.
            RaiseEvent(new RoutedEventArgs(OnClickedProperty));
        }
    }
}
