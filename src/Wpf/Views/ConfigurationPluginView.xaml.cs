/*
 * WPF user control for entering an address, with continue and cancel buttons bound to the view
 * model's apply and cancel commands. The bindings are created on activation and torn down with it.
 * Address is bound both ways, so typing updates the view model and view-model changes refill the
 * text box.
 */
using Plugin.App.Wpf.ViewModels;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;

namespace Plugin.App.Wpf.Views
{
    public partial class ConfigurationPluginView : UserControl, IViewFor<ConfigurationPluginViewModel>
    {
        public ConfigurationPluginView()
        {
            InitializeComponent();

            this.WhenActivated(d =>
            {
                // Copies each new ViewModel into DataContext while the control is active.
                this.WhenAnyValue(v => v.ViewModel)
                    .BindTo(this, v => v.DataContext)
                    .DisposeWith(d);

                // Two-way Bind, unlike the OneWayBind used elsewhere, because the text box is
                // where Address gets edited.
                this.Bind(ViewModel, vm => vm.Address, v => v.AddressInput.Text)
                    .DisposeWith(d);

                this.BindCommand(ViewModel, vm => vm.ApplyCommand, v => v.ContinueButton)
                    .DisposeWith(d);

                this.BindCommand(ViewModel, vm => vm.CancelCommand, v => v.CancelButton)
                    .DisposeWith(d);
            });
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // The cast throws InvalidCastException for a view model of any other type.
            set => ViewModel = (ConfigurationPluginViewModel)value;
        }

        public ConfigurationPluginViewModel ViewModel { get; set; }

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(ConfigurationPluginViewModel), typeof(ConfigurationPluginView));
    }
}
